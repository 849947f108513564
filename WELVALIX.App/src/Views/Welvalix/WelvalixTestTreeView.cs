/*
 * Builds a tree from a test plan and keeps row selection in step with outside callers. SetPlan
 * clears and rebuilds everything: domain headers and component headers carry a ComponentTag, and
 * pin rows carry their UUID string as Tag. While rows are built they are registered in two
 * lookups, one by pin UUID and one by component or domain key. SetSelectedComponent and
 * SetSelectedPin use those lookups to select rows in code without raising events, while a user's
 * selection is turned into ComponentClicked or PinClicked. Lookups only answer after SetPlan has
 * run, and each call to SetPlan drops all rows from the previous plan.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using WELVALIX.Instrument.TestPlan;
namespace WELVALIX.App.Views.Welvalix;
public partial class WelvalixTestTreeView : UserControl
{
    /// <summary>Fired with the pin UUID when the user picks a pin in the master tree.</summary>
    public event System.Action<string>? PinClicked;
    /// <summary>Fired with the stable component key (HDG/CXP name, global sub-unit name,
    ///  or a domain key) when the user picks a component-header row. Used to select an
    ///  entire component, mirroring the PCB view's "click the part" gesture (AD-3).</summary>
    public event System.Action<string>? ComponentClicked;

    /// <summary>Fired when the user asks to amend one result at this UUT (analytics: Amend golden — this unit only).</summary>
    public event System.Action<string>? AmendGoldenRequested;

    // Guard against re-entrant selection changes when the parent drives a
    // selection round-trip (e.g. PCB click → SetSelectedComponent → tree
    // selection → ComponentClicked → parent reselects). Without this, the
    // user's tree-click differentiation would collapse into a no-op.
    private bool _suppressSelectionEcho;

    public WelvalixTestTreeView()
    {
        InitializeComponent();
        // The handler sorts the selected row by the type of its Tag. A ComponentTag covers both
        // domain and component headers, so either kind raises ComponentClicked. Rows whose key or
        // UUID is empty raise nothing.
        TestPointTree.SelectionChanged += (_, _) =>
        {
            if (_suppressSelectionEcho) return;
            // This also covers a null selection, which happens once SetPlan clears the items.
            if (TestPointTree.SelectedItem is not TreeViewItem tvi) return;
            switch (tvi.Tag)
            {
                case ComponentTag ct when !string.IsNullOrEmpty(ct.Key):
                    ComponentClicked?.Invoke(ct.Key);
                    break;
                case string uid when !string.IsNullOrEmpty(uid):
                    // Pin rows carry their UUID as a string Tag.
                    PinClicked?.Invoke(uid);
                    break;
            }
        };
    }

    /// <summary>
    /// Pin UUID to row. Only BuildComponentNode fills it, and pins with an empty UUID are left out.
    /// If a UUID appears twice, the row built last wins.
    /// </summary>
    private readonly Dictionary<string, TreeViewItem> _itemsByUid = new();

    // Component-level lookup keyed by the same stable key the PCB view uses
    // for its hover-highlight pass — lets us select/expand a component header
    // from a PCB click without knowing its UID in the tree.
    private readonly Dictionary<string, TreeViewItem> _componentItemsByKey = new();

    /// <summary>Row for a pin UUID, or null if not present.</summary>
    public TreeViewItem? PinRow(string uid) => _itemsByUid.TryGetValue(uid, out var tvi) ? tvi : null;

    /// <summary>
    /// Select a component's header row in the tree, expanding it and its
    /// ancestors. Suppresses the SelectionChanged echo back to itself, so
    /// ComponentClicked is not raised.
    /// </summary>
    public void SetSelectedComponent(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (!_componentItemsByKey.TryGetValue(key, out var tvi)) return;
        // The flag is raised before SelectedItem is assigned, so any SelectionChanged fired by
        // that assignment returns early. The finally block clears the flag even if a step throws.
        _suppressSelectionEcho = true;
        try
        {
            // Collapsing peers first leaves only the target's branch open at its own level.
            // Siblings of the ancestors are expanded as needed but never collapsed.
            CollapseSiblings(tvi);
            tvi.IsExpanded = true;
            ExpandAncestors(tvi);
            TestPointTree.SelectedItem = tvi;
            tvi.BringIntoView();
        }
        finally { _suppressSelectionEcho = false; }
    }

    /// <summary>
    /// Suppress the echo so the inline task strip's Pins tab sync does not
    /// re-enter the parent selection logic.
    /// </summary>
    public void SetSelectedPin(string uid)
    {
        if (string.IsNullOrEmpty(uid)) return;
        if (!_itemsByUid.TryGetValue(uid, out var tvi)) return;
        _suppressSelectionEcho = true;
        try
        {
            // A pin's parent is its component header, so that header's peers are collapsed and the
            // header is opened. A pin with no TreeViewItem parent is only selected and scrolled
            // to.
            if (tvi.Parent is TreeViewItem parent)
            {
                CollapseSiblings(parent);
                parent.IsExpanded = true;
                ExpandAncestors(parent);
            }
            TestPointTree.SelectedItem = tvi;
            tvi.BringIntoView();
        }
        finally { _suppressSelectionEcho = false; }
    }

    /// <summary>
    /// Peers are the parent row's items, or the tree's top-level items when the row sits at the
    /// top. Only that one level is collapsed; deeper rows keep their state.
    /// </summary>
    private void CollapseSiblings(TreeViewItem item)
    {
        // Domain header parent (or the root tree itself)
        var siblings = (item.Parent as TreeViewItem)?.Items
            ?? TestPointTree.Items;
        foreach (var obj in siblings)
        {
            if (obj is TreeViewItem siblingTvi && !ReferenceEquals(siblingTvi, item))
                siblingTvi.IsExpanded = false;
        }
    }

    /// <summary>
    /// Walks up the Parent chain and expands each row. It stops at the first parent that is not a
    /// TreeViewItem, which is the tree itself.
    /// </summary>
    private static void ExpandAncestors(TreeViewItem item)
    {
        var p = item.Parent as TreeViewItem;
        while (p != null)
        {
            p.IsExpanded = true;
            p = p.Parent as TreeViewItem;
        }
    }

    /// <summary>True if the component header row's IsExpanded flag is currently on.</summary>
    public bool IsComponentExpanded(string componentKey)
        => _componentItemsByKey.TryGetValue(componentKey, out var tvi) && tvi.IsExpanded;

    public void SetPlan(WelvalixPlanFile? plan, IReadOnlyCollection<string>? orphanedPinUids = null,
        IReadOnlyCollection<string>? amendedPinUids = null, bool amendGoldenEnabled = false)
    {
        // All three are cleared before the null check, so a null plan leaves an empty tree and
        // empty lookups.
        TestPointTree.Items.Clear();
        _itemsByUid.Clear();
        _componentItemsByKey.Clear();
        if (plan is null) return;

        // The counter is passed by ref, so pin numbers run across the whole tree. If the first
        // component has 3 pins they are numbered 1 to 3, and the next component starts at 4.
        int seq = 0;
        foreach (var domain in WelvalixTestPointGrouping.GroupByDomain(plan))
        {
            // A domain with no name adds its components straight to the root, with no header row.
            if (domain.DomainName is null)
            {
                // Pin-level CXPs == PCB-level components are top-level nodes (no
                // domain grouping), so they key by their component name exactly
                // like any HDG/sub-unit component.
                foreach (var grp in domain.Components)
                    TestPointTree.Items.Add(BuildComponentNode(grp, ref seq, orphanedPinUids, amendedPinUids, amendGoldenEnabled));
                continue;
            }

            // Domain headers start expanded and are tagged with the domain key, so clicking one
            // raises ComponentClicked with that key.
            var domainNode = new TreeViewItem
            {
                Header     = domain.DomainName,
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize   = 13,
                IsExpanded = true,
                Tag        = new ComponentTag(domain.DomainKey),
            };
            foreach (var grp in domain.Components)
                domainNode.Items.Add(BuildComponentNode(grp, ref seq, orphanedPinUids, amendedPinUids, amendGoldenEnabled));
            TestPointTree.Items.Add(domainNode);
            // The domain is registered after its components, so if a domain key equals a component
            // key, the lookup ends up pointing at the domain row.
            if (!string.IsNullOrEmpty(domain.DomainKey))
                _componentItemsByKey[domain.DomainKey] = domainNode;
        }
    }

    /// <summary>Builds one component's header node plus its collapsed pin children, registering
    ///  it for tree↔PCB selection sync. Shared by domain-grouped (HDG/CXP) components and
    ///  ungrouped pin-level CXPs — both are PCB-level components and key identically.</summary>
    private TreeViewItem BuildComponentNode(WelvalixTestPointGroup group, ref int seq,
        IReadOnlyCollection<string>? orphanedPinUids, IReadOnlyCollection<string>? amendedPinUids,
        bool amendGoldenEnabled)
    {
        // Stable component key = the PCB view's / Pin List's sub-unit key, so a
        // tree-row click resolves to the exact same SelectedComponentKey the PCB's
        // yellow highlight and the Pin List's tab-scope use (AD-3).
        var componentKey = group.Pins.Count > 0 ? WelvalixPinMarkerBuilder.ComponentKey(group.Pins[0]) : "";
        // The key comes from the first pin, so an empty group gets "". Its header is then neither
        // registered nor able to raise ComponentClicked. Color.Parse reads the header colour from
        // the group's hex string.
        var grpHeader = new TreeViewItem
        {
            Header     = $"{group.ComponentName} ({group.PinCount} pins)",
            Foreground = new SolidColorBrush(Color.Parse(group.HeaderColourHex)),
            FontWeight = FontWeight.Bold,
            FontSize   = 12,
            IsExpanded = false,
            Tag        = new ComponentTag(componentKey),
        };
        // Pins are sorted by PinNumber before numbering. With seq at 4 on entry, the first pin's
        // header reads "5. " followed by its label and suffix.
        foreach (var pin in group.Pins.OrderBy(p => p.PinNumber))
        {
            var sfx = WelvalixPinMarkerBuilder.SuffixFor(pin.Uid, orphanedPinUids, amendedPinUids);
            var item = new TreeViewItem
            {
                Header     = $"{++seq}. {pin.Label}{sfx}",
                Foreground = new SolidColorBrush(Color.Parse(WelvalixPinMarkerBuilder.ColourFor(
                                WelvalixPinMarkerBuilder.EffectiveStatus(pin)))),
                FontSize   = 11,
                Tag        = pin.Uid,
            };
            // The context menu is only added when amending is enabled and the pin has a UUID. Its
            // Click handler raises AmendGoldenRequested with that UUID.
            if (amendGoldenEnabled && !string.IsNullOrEmpty(pin.Uid))
            {
                var pinUid = pin.Uid;
                var amendItem = new MenuItem { Header = "Amend golden (this UUT only)…" };
                amendItem.Click += (_, _) => AmendGoldenRequested?.Invoke(pinUid);
                item.ContextMenu = new ContextMenu { Items = { amendItem } };
            }
            grpHeader.Items.Add(item);
            // Pins with no UUID are still shown, but SetSelectedPin cannot reach them and
            // selecting them raises nothing.
            if (!string.IsNullOrEmpty(pin.Uid))
                _itemsByUid[pin.Uid] = item;
        }
        if (!string.IsNullOrEmpty(componentKey))
            _componentItemsByKey[componentKey] = grpHeader;
        return grpHeader;
    }

    /// <summary>Typed tag for component header nodes — lets the handler tell
    ///  a click on a component header apart from a pin-UUID Tag.</summary>
    public sealed record ComponentTag(string Key);
}
