/*
 * Renders a help page written in a simplified Markdown format into a vertical stack of Avalonia
 * controls, inside a scroll viewer. LoadMarkdown reads the file. ParseAndRender walks the lines
 * block by block and passes each block to an Add* builder, and those builders use
 * CreateFormattedTextBlock for inline bold, code, image placeholders and links. While headings are
 * rendered, they fill the anchor map that ScrollToAnchor uses. A separate pass, BuildSectionIndex,
 * records the line range of each heading in the retained file lines. RenderSectionInto then
 * re-renders one such range through a throwaway panel and moves the resulting controls into a
 * caller's panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace WELVALIX.App.Controls;

public class WelvalixHelpPanel : UserControl
{
    /// <summary>
    /// Horizontal scrolling is disabled on this viewer, so wrapped text and tables take the panel's
    /// width instead of growing sideways.
    /// </summary>
    private readonly ScrollViewer _scroller;
    private readonly StackPanel _content;
    /// <summary>
    /// Maps each heading's anchor id to the control that shows it. AddHeading fills it, and
    /// ScrollToAnchor reads it. A repeated id keeps the last heading.
    /// </summary>
    private readonly Dictionary<string, Control> _anchors = new();
    /// <summary>
    /// Maps each heading's anchor id to an inclusive start and end index into _allLines.
    /// BuildSectionIndex fills it, and RenderSectionInto reads it.
    /// </summary>
    private readonly Dictionary<string, (int start, int end)> _sections = new();
    /// <summary>
    /// Keeps the lines of the last loaded file so that RenderSectionInto can slice sections out of
    /// them later.
    /// </summary>
    private string[] _allLines = Array.Empty<string>();
    /// <summary>
    /// Base folder that relative image paths are resolved against.
    /// </summary>
    private string _helpDir = "";

    private static readonly IBrush BgBrush = new SolidColorBrush(Color.Parse("#FAF8F5"));
    private static readonly IBrush H1Color = new SolidColorBrush(Color.Parse("#1A1A1A"));
    private static readonly IBrush H2Color = new SolidColorBrush(Color.Parse("#222222"));
    private static readonly IBrush H3Color = new SolidColorBrush(Color.Parse("#333333"));
    private static readonly IBrush TextColor = new SolidColorBrush(Color.Parse("#333333"));
    private static readonly IBrush LinkColor = new SolidColorBrush(Color.Parse("#2B90DC"));
    private static readonly IBrush CodeBg = new SolidColorBrush(Color.Parse("#F0EDE8"));
    private static readonly IBrush CodeFg = new SolidColorBrush(Color.Parse("#C7254E"));
    private static readonly IBrush BorderColor = new SolidColorBrush(Color.Parse("#DDDDDD"));
    private static readonly IBrush H1Underline = new SolidColorBrush(Color.Parse("#2B90DC"));
    private static readonly IBrush TableHeaderBg = new SolidColorBrush(Color.Parse("#2B90DC"));
    private static readonly IBrush TableHeaderFg = Brushes.White;
    private static readonly IBrush TableEvenBg = new SolidColorBrush(Color.Parse("#F4F1EC"));
    private static readonly IBrush WarningBg = new SolidColorBrush(Color.Parse("#F8D7DA"));
    private static readonly IBrush WarningBorder = new SolidColorBrush(Color.Parse("#DC3545"));
    private static readonly IBrush CautionBg = new SolidColorBrush(Color.Parse("#FFF3CD"));
    private static readonly IBrush CautionBorder = new SolidColorBrush(Color.Parse("#FFC107"));
    private static readonly IBrush NoteBg = new SolidColorBrush(Color.Parse("#D1ECF1"));
    private static readonly IBrush NoteBorder = new SolidColorBrush(Color.Parse("#17A2B8"));

    public WelvalixHelpPanel()
    {
        _content = new StackPanel { Spacing = 4, Margin = new Thickness(30, 20, 30, 40) };
        _scroller = new ScrollViewer
        {
            Content = _content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Content = _scroller;
        Background = BgBrush;
    }

    public void LoadMarkdown(string path, string helpDir)
    {
        _helpDir = helpDir;
        // Everything is cleared before the file check, so a missing file leaves a blank panel and
        // an empty section index. After that, RenderSectionInto reports "No help available" for
        // every id.
        _content.Children.Clear();
        _anchors.Clear();
        _sections.Clear();

        if (!File.Exists(path))
            return;

        _allLines = File.ReadAllLines(path);
        ParseAndRender(_allLines);
        // The index is built from the same lines as the render, so anchor ids and section ranges
        // come from identical heading text.
        BuildSectionIndex(_allLines);
    }

    private void BuildSectionIndex(string[] lines)
    {
        var headings = new List<(string id, int lineIndex, int level)>();
        int idx = 0;

        // Skips a leading frontmatter block delimited by lines starting with "---", the same way
        // ParseAndRender does. If there is no closing delimiter, idx runs past the end and no
        // headings are indexed.
        if (idx < lines.Length && lines[idx].TrimStart().StartsWith("---"))
        {
            idx++;
            while (idx < lines.Length && !lines[idx].TrimStart().StartsWith("---")) idx++;
            idx++;
        }

        for (; idx < lines.Length; idx++)
        {
            string trimmed = lines[idx].TrimStart();
            if (trimmed.StartsWith('#'))
            {
                int level = 0;
                while (level < trimmed.Length && trimmed[level] == '#') level++;
                // The number of leading '#' characters sets the level; for example "### Setup"
                // gives level 3 and heading "Setup". Headings with no text are not indexed.
                string heading = trimmed.Substring(level).Trim();
                if (!string.IsNullOrEmpty(heading))
                {
                    string id;
                    // An explicit "{#id}" suffix overrides the generated id, matching the rule
                    // AddHeading uses, so section ids and scroll anchors agree.
                    var idMatch = Regex.Match(heading, @"\{#([^}]+)\}\s*$");
                    if (idMatch.Success) id = idMatch.Groups[1].Value;
                    else id = MakeAnchorId(heading);
                    headings.Add((id, idx, level));
                }
            }
        }

        for (int i = 0; i < headings.Count; i++)
        {
            int start = headings[i].lineIndex;
            int levelThis = headings[i].level;
            int end = lines.Length - 1;
            for (int j = i + 1; j < headings.Count; j++)
            {
                if (headings[j].level <= levelThis)
                {
                    end = headings[j].lineIndex - 1;
                    break;
                }
            }
            _sections[headings[i].id] = (start, end);
        }
    }

    /// <summary>
    /// Shows one section, found by anchor id, inside another panel. It relies on LoadMarkdown
    /// having filled _sections and _allLines; an unknown id produces a grey placeholder message
    /// instead.
    /// </summary>
    public void RenderSectionInto(string anchorId, StackPanel target)
    {
        // Clear previous content
        target.Children.Clear();

        // Look up the section
        if (!_sections.TryGetValue(anchorId, out var range))
        {
            target.Children.Add(new TextBlock {
                Text = $"No help available for '{anchorId}'.",
                Foreground = new SolidColorBrush(Color.Parse("#666666")),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8)
            });
            return;
        }

        // Extract slice of lines
        var diag = $"Section '{anchorId}': lines {range.start}-{range.end} ({range.end - range.start + 1} lines)";
        System.Console.WriteLine($"[HELP] {diag}");
        // The range end is inclusive, so the slice end is end + 1. The slice starts at the heading
        // line itself, so the frontmatter check in ParseAndRender does not skip anything here.
        string[] slice = _allLines[range.start..(range.end + 1)];

        // Reuse existing markdown rendering on a temporary inner panel
        var innerPanel = new WelvalixHelpPanel();
        // A throwaway panel is used so that the ParseAndRender builders, which always append to
        // their own _content, can be reused without touching this panel's content or anchors. Zero
        // margin lets the section sit flush in the target.
        innerPanel._content.Margin = new Thickness(0);
        // The inner panel needs the help folder so that images inside the section resolve.
        innerPanel._helpDir = _helpDir;

        // Render the lines into innerPanel's content
        innerPanel.RenderLines(slice);

        // Move all children from inner panel to target
        var children = innerPanel._content.Children.ToList();
        // The children must be detached from the inner panel before they are added to target,
        // because an Avalonia control can have only one parent at a time.
        innerPanel._content.Children.Clear();
        foreach (var child in children)
            target.Children.Add(child);
    }

    /// <summary>
    /// Renders the given lines into this panel, replacing its content and anchors. It leaves
    /// _sections and _allLines unchanged.
    /// </summary>
    internal void RenderLines(string[] lines)
    {
        _content.Children.Clear();
        _anchors.Clear();
        ParseAndRender(lines);
    }

    public void ScrollToAnchor(string anchorId)
    {
        if (_anchors.TryGetValue(anchorId, out var control))
        {
            // The heading's position is measured relative to the scrolled content. The result is
            // null when the control is not in the same visual tree, and then nothing scrolls.
            var transform = control.TransformToVisual(_content);
            if (transform != null)
            {
                var pos = transform.Value.Transform(new Point(0, 0));
                // Leaves 10 pixels above the heading and clamps at zero, so an anchor near the top
                // never produces a negative offset.
                _scroller.Offset = new Vector(0, Math.Max(0, pos.Y - 10));
            }
        }
    }

    public void ScrollToTop()
    {
        _scroller.Offset = new Vector(0, 0);
    }

    /// <summary>
    /// Block dispatch uses the first match in a fixed order: blank, horizontal rule, heading,
    /// fenced div, image, table, bullet list, numbered list, then paragraph. Every branch advances
    /// i, so each iteration consumes at least one line.
    /// </summary>
    private void ParseAndRender(string[] lines)
    {
        int i = 0;

        // Skip YAML frontmatter
        if (i < lines.Length && lines[i].TrimStart().StartsWith("---"))
        {
            // If the closing delimiter is missing, i moves past the end and nothing is rendered.
            i++;
            while (i < lines.Length && !lines[i].TrimStart().StartsWith("---")) i++;
            i++;
        }

        while (i < lines.Length)
        {
            string line = lines[i];
            string trimmed = line.TrimStart();

            // Empty line - skip
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                i++;
                continue;
            }

            // Horizontal rule
            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                _content.Children.Add(new Border
                {
                    Height = 1,
                    Background = BorderColor,
                    Margin = new Thickness(0, 12, 0, 12)
                });
                i++;
                continue;
            }

            // Heading
            if (trimmed.StartsWith('#'))
            {
                int level = 0;
                while (level < trimmed.Length && trimmed[level] == '#') level++;
                string heading = trimmed.Substring(level).Trim();
                AddHeading(heading, level);
                i++;
                continue;
            }

            // Fenced div
            if (trimmed.StartsWith(":::"))
            {
                string fenceType = trimmed.Substring(3).Trim().ToLowerInvariant();
                i++;
                List<string> fenceLines = new();
                // An unclosed fence takes every remaining line. Lines inside are not parsed as
                // blocks; AddFencedDiv flattens them into one paragraph.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith(":::"))
                {
                    fenceLines.Add(lines[i]);
                    i++;
                }
                if (i < lines.Length) i++; // skip closing :::
                AddFencedDiv(fenceType, fenceLines);
                continue;
            }

            // Image
            var imgMatch = Regex.Match(trimmed, @"^!\[([^\]]*)\]\(([^)]+)\)");
            // Only a line that begins with a complete ![alt](path) becomes a block image. Any text
            // after the closing parenthesis on that line is dropped.
            if (imgMatch.Success)
            {
                AddImage(imgMatch.Groups[2].Value, imgMatch.Groups[1].Value);
                i++;
                continue;
            }

            // Table
            if (trimmed.StartsWith('|'))
            {
                List<string> tableLines = new();
                // Consecutive lines starting with '|' form one table, and the first non-pipe line
                // ends it.
                while (i < lines.Length && lines[i].TrimStart().StartsWith('|'))
                {
                    tableLines.Add(lines[i]);
                    i++;
                }
                AddTable(tableLines);
                continue;
            }

            // List
            if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
            {
                List<string> items = new();
                while (i < lines.Length)
                {
                    string t = lines[i].TrimStart();
                    if (t.StartsWith("- ") || t.StartsWith("* "))
                    {
                        items.Add(t.Substring(2));
                        i++;
                    }
                    else if (lines[i].StartsWith("  ") && items.Count > 0)
                    {
                        items[items.Count - 1] += " " + t.Trim();
                        i++;
                    }
                    else break;
                }
                AddUnorderedList(items);
                continue;
            }

            // Ordered list
            if (Regex.Match(trimmed, @"^(\d+)\.\s+(.*)").Success)
            {
                List<string> items = new();
                while (i < lines.Length)
                {
                    var m = Regex.Match(lines[i].TrimStart(), @"^(\d+)\.\s+(.*)");
                    if (m.Success)
                    {
                        items.Add(m.Groups[2].Value);
                        i++;
                    }
                    else if (lines[i].StartsWith("  ") && items.Count > 0)
                    {
                        items[items.Count - 1] += " " + lines[i].Trim();
                        i++;
                    }
                    else break;
                }
                AddOrderedList(items);
                continue;
            }

            // Paragraph
            List<string> paraLines = new();
            while (i < lines.Length)
            {
                string t = lines[i].TrimStart();
                // A paragraph joins consecutive lines with spaces and stops at a blank line or at
                // anything that could start another block. The stop test is looser than the block
                // tests above; "---x" or "***x", for example, stops it without being a block.
                if (string.IsNullOrWhiteSpace(t) || t.StartsWith('#') || t.StartsWith(":::") ||
                    t.StartsWith("---") || t.StartsWith("***") || t.StartsWith('|') ||
                    Regex.IsMatch(t, @"^!\[") || t.StartsWith("- ") || t.StartsWith("* ") ||
                    Regex.IsMatch(t, @"^\d+\.\s"))
                    break;
                paraLines.Add(t);
                i++;
            }
            if (paraLines.Count > 0)
                AddParagraph(string.Join(" ", paraLines));
            else
            {
                // This fallback handles a first line that trips the stop test but matched no
                // block, such as "---x" or a broken "![alt". It renders that single line as text
                // and advances, so the loop cannot stall.
                AddParagraph(trimmed);
                i++;
            }
        }
    }

    private static string MakeAnchorId(string heading)
    {
        return WelvalixHelpAnchorIndex.MakeAnchorId(heading);
    }

    private void AddHeading(string text, int level)
    {
        string anchorId;
        var idMatch = Regex.Match(text, @"\{#([^}]+)\}\s*$");
        if (idMatch.Success)
        {
            anchorId = idMatch.Groups[1].Value;
            // The "{#id}" suffix is removed from the visible text; for example "Setup {#setup}"
            // displays "Setup" with anchor id "setup".
            text = text.Substring(0, idMatch.Index).Trim();
        }
        else
            anchorId = MakeAnchorId(text);

        // Levels 1–3 get their own sizes, and level 4 and deeper share 16. Every level from 3 down
        // shares the H3 colour.
        double fontSize = level switch { 1 => 28, 2 => 22, 3 => 18, _ => 16 };
        IBrush color = level switch { 1 => H1Color, 2 => H2Color, _ => H3Color };

        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = FontWeight.SemiBold,
            Foreground = color,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, level == 1 ? 24 : 16, 0, 4)
        };

        // Add underline for h1 and h2
        if (level <= 2)
        {
            var border = new Border
            {
                BorderBrush = level == 1 ? H1Underline : BorderColor,
                BorderThickness = new Thickness(0, 0, 0, level == 1 ? 2 : 1),
                Padding = new Thickness(0, 0, 0, 6),
                Child = tb
            };
            _content.Children.Add(border);
            // For levels 1 and 2, the anchor points at the underline border rather than the text,
            // so scrolling lands on the top of the whole heading block.
            _anchors[anchorId] = border;
        }
        else
        {
            _content.Children.Add(tb);
            _anchors[anchorId] = tb;
        }
    }

    private void AddParagraph(string text)
    {
        var tb = CreateFormattedTextBlock(text);
        tb.Margin = new Thickness(0, 4, 0, 4);
        _content.Children.Add(tb);
    }

    private void AddImage(string path, string alt)
    {
        // Forward slashes in the Markdown path are turned into the platform separator and combined
        // with the help folder. If the file is missing, no control is added.
        string fullPath = System.IO.Path.Combine(_helpDir, path.Replace('/', System.IO.Path.DirectorySeparatorChar));
        if (!File.Exists(fullPath)) return;
        try
        {
            var bitmap = new Bitmap(fullPath);
            var img = new Image
            {
                Source = bitmap,
                MaxWidth = 340,
                Stretch = Avalonia.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 8)
            };
            var border = new Border
            {
                Child = img,
                BorderBrush = BorderColor,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            _content.Children.Add(border);
        }
        catch { }
    }

    private void AddUnorderedList(List<string> items)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(16, 4, 0, 4) };
        foreach (var item in items)
        {
            // An Auto column holds the bullet and a star column holds the text, so wrapped lines
            // stay indented past the bullet.
            var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*") };
            var bullet = new TextBlock { Text = "•", FontSize = 14, Foreground = TextColor, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 6, 0) };
            grid.Children.Add(bullet);
            var tb = CreateFormattedTextBlock(item);
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            panel.Children.Add(grid);
        }
        _content.Children.Add(panel);
    }

    private void AddOrderedList(List<string> items)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(16, 4, 0, 4) };
        for (int idx = 0; idx < items.Count; idx++)
        {
            // A fixed 20-pixel number column keeps item text aligned for one- and two-digit
            // numbers.
            var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("20,*") };
            var num = new TextBlock { Text = $"{idx + 1}.", FontSize = 14, Foreground = TextColor, VerticalAlignment = VerticalAlignment.Top };
            grid.Children.Add(num);
            var tb = CreateFormattedTextBlock(items[idx]);
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            panel.Children.Add(grid);
        }
        _content.Children.Add(panel);
    }

    private void AddTable(List<string> lines)
    {
        // A table needs at least a header line and one more line. The header row also sets the
        // column count that every data row is cut or padded to.
        if (lines.Count < 2) return;

        // Header
        var headerCells = ParseTableRow(lines[0]);
        int colCount = headerCells.Count;
        if (colCount == 0) return;

        // Skip separator line
        int dataStart = 1;
        // The second line is treated as the separator only if it contains "---"; otherwise it is
        // kept as the first data row.
        if (dataStart < lines.Count && lines[dataStart].Contains("---")) dataStart++;

        // Builds equal star columns; three header cells give "*,*,*".
        string colWidths = string.Join(",", Enumerable.Range(0, colCount).Select(_ => "*"));
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(colWidths) };

        int row = 0;
        for (int c = 0; c < colCount; c++)
        {
            var cell = new Border
            {
                Background = TableHeaderBg,
                BorderBrush = BorderColor,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6),
                [Grid.ColumnProperty] = c,
                [Grid.RowProperty] = row
            };
            cell.Child = new TextBlock
            {
                Text = c < headerCells.Count ? headerCells[c] : "",
                Foreground = TableHeaderFg,
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            grid.Children.Add(cell);
        }
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        row++;

        for (int r = dataStart; r < lines.Count; r++)
        {
            var cells = ParseTableRow(lines[r]);
            // Row 0 is the header, so the first data row is row 1 (odd) and gets the page
            // background. Stripes therefore start on the second data row.
            bool even = (row % 2) == 0;
            for (int c = 0; c < colCount; c++)
            {
                var cell = new Border
                {
                    Background = even ? TableEvenBg : BgBrush,
                    BorderBrush = BorderColor,
                    BorderThickness = new Thickness(1, 0, 1, 1),
                    Padding = new Thickness(8, 6),
                    [Grid.ColumnProperty] = c,
                    [Grid.RowProperty] = row
                };
                // Rows with fewer cells than the header get empty cells, and extra cells beyond
                // the header count are ignored.
                string cellText = c < cells.Count ? cells[c] : "";
                cell.Child = CreateFormattedTextBlock(cellText);
                grid.Children.Add(cell);
            }
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            row++;
        }

        _content.Children.Add(new Border
        {
            Child = grid,
            Margin = new Thickness(0, 8, 0, 8)
        });
    }

    private static List<string> ParseTableRow(string line)
    {
        var cells = new List<string>();
        // The outer pipes are removed first so they add no cells, and inner empty cells are kept
        // in place: "| A | B |" gives ["A", "B"].
        string row = line.Trim();
        if (row.StartsWith('|')) row = row.Substring(1);
        if (row.EndsWith('|')) row = row.Substring(0, row.Length - 1);
        if (row.Trim().Length == 0) return cells;
        foreach (var cell in row.Split('|'))
        {
            string trimmed = cell.Trim();
            cells.Add(trimmed);
        }
        return cells;
    }

    private void AddFencedDiv(string type, List<string> lines)
    {
        IBrush bg, accent;
        string label;

        switch (type)
        {
            case "warning": bg = WarningBg; accent = WarningBorder; label = "⚠ WARNING"; break;
            case "caution": bg = CautionBg; accent = CautionBorder; label = "⚠ CAUTION"; break;
            // Any unrecognised fence type, including an empty one, is rendered as a note.
            case "note": default: bg = NoteBg; accent = NoteBorder; label = "ℹ NOTE"; break;
        }

        var innerPanel = new StackPanel { Spacing = 4 };
        innerPanel.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#333333"))
        });

        // Fence lines are trimmed, blank ones are dropped, and the rest are joined into a single
        // formatted paragraph under the label.
        string content = string.Join(" ", lines.Select(l => l.Trim()).Where(l => l.Length > 0));
        if (content.Length > 0)
        {
            var tb = CreateFormattedTextBlock(content);
            tb.FontSize = 13;
            innerPanel.Children.Add(tb);
        }

        var container = new Border
        {
            Background = bg,
            BorderBrush = accent,
            BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 8, 0, 8),
            Child = innerPanel
        };
        _content.Children.Add(container);
    }

    /// <summary>
    /// Scans the text left to right and appends one Run per piece. Bold, inline code, image
    /// placeholders and links are tried in turn, and anything else becomes plain text up to the
    /// next marker character.
    /// </summary>
    private TextBlock CreateFormattedTextBlock(string text)
    {
        var tb = new TextBlock
        {
            FontSize = 14,
            Foreground = TextColor,
            TextWrapping = TextWrapping.Wrap
        };

        int i = 0;
        while (i < text.Length)
        {
            // Bold **text**
            if (i < text.Length - 1 && text[i] == '*' && text[i + 1] == '*')
            {
                int end = text.IndexOf("**", i + 2);
                // A missing closing "**" makes IndexOf return -1, so the check fails. The '*' then
                // falls through to plain text as a single character.
                if (end > i)
                {
                    string content = text.Substring(i + 2, end - i - 2);
                    tb.Inlines.Add(new Run { Text = content, FontWeight = FontWeight.Bold });
                    i = end + 2;
                    continue;
                }
            }

            // Inline code `text`
            if (text[i] == '`')
            {
                int end = text.IndexOf('`', i + 1);
                // A backtick with no closing partner falls through and is emitted as plain text.
                if (end > i)
                {
                    string content = text.Substring(i + 1, end - i - 1);
                    tb.Inlines.Add(new Run {
                        Text = content,
                        FontFamily = new FontFamily("Consolas"),
                        Foreground = CodeFg,
                        FontSize = 13
                    });
                    i = end + 1;
                    continue;
                }
            }

            // Image placeholder in inline context
            if (i < text.Length - 1 && text[i] == '!' && text[i + 1] == '[')
            {
                var m = Regex.Match(text.Substring(i), @"^!\[([^\]]*)\]\(([^)]+)\)");
                if (m.Success)
                {
                    // Inline images are not drawn. They show as their alt text in brackets, for
                    // example "[diagram]".
                    tb.Inlines.Add(new Run { Text = $"[{m.Groups[1].Value}]", Foreground = LinkColor });
                    i += m.Length;
                    continue;
                }
            }

            // Link
            if (text[i] == '[')
            {
                var m = Regex.Match(text.Substring(i), @"^\[([^\]]+)\]\(([^)]+)\)");
                if (m.Success)
                {
                    string linkText = m.Groups[1].Value;
                    string url = m.Groups[2].Value;
                    int linkStart = tb.Inlines.OfType<Run>().Sum(r => r.Text?.Length ?? 0);
                    var run = new Run { Text = linkText, Foreground = LinkColor };
                    tb.Inlines.Add(run);
                    // Only targets starting with "http" become clickable; other link targets show
                    // as coloured text with no action. The click handler and hand cursor are
                    // attached to the whole text block, not just the run.
                    if (url.StartsWith("http"))
                    {
                        tb.Cursor = new Cursor(StandardCursorType.Hand);
                        tb.PointerPressed += (_, e) => {
                            var hit = tb.TextLayout.HitTestPoint(e.GetPosition(tb));
                            int pos = hit.CharacterHit.FirstCharacterIndex;
                            if (!hit.IsInside || pos < linkStart || pos >= linkStart + linkText.Length) return;
                            // The URL is opened through the operating system shell. A failed
                            // launch is ignored.
                            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                            catch { }
                        };
                    }
                    i += m.Length;
                    continue;
                }
            }

            // Regular text
            int end2 = i + 1;
            while (end2 < text.Length && text[end2] != '*' && text[end2] != '`' && text[end2] != '[' && text[end2] != '!')
                end2++;
            tb.Inlines.Add(new Run { Text = text.Substring(i, end2 - i) });
            i = end2;
        }

        return tb;
    }

}
