/*
 * Tracks where each pill sits in the display grid as a PillSlot in a dictionary keyed by pill id,
 * separate from the DisplayLayout cell arrays. A caller seeds it with every pill id, so all start
 * in the tray, then calls HydrateColumn with each column's persisted cells to restore positions.
 * Pills then move with TryPlace, Place or ReturnToTray, and BuildColumnCells writes a column back
 * out. Before a column shrinks, PillsOverflowingInColumn names the pills past the new end so they
 * can go back to the tray first. Ids not seeded in the constructor are never added later, and
 * every mutator refuses them.
 */
namespace WELVALIX.Core.Layouts;

/// <summary>
/// Where a pill currently sits: in the tray until the operator drags it onto a
/// cell. Runtime state only — no layout port stores per-pill coordinates.
///
/// <see cref="Column"/> == null is the tray sentinel: the pill lives in the tray,
/// NOT on the grid, and owns no cell. A placed pill carries a real display column
/// and a sub-row. Two pills never share a cell: a drop onto an occupied cell is
/// refused outright, never swapped.
/// </summary>
public readonly record struct PillSlot(int? Column, int? SubRow)
{
    /// <summary>Tray sentinel — the pill has no grid position and lives in the tray.</summary>
    public static PillSlot Tray => new(null, null);

    /// <summary>Sentinel for a pillId absent from the placement map. Distinct from
    /// <see cref="Tray"/> so call sites that need to tell "still on the tray
    /// waiting to be placed" apart from "doesn't exist at all" can.</summary>
    public static PillSlot Unknown => new(-1, -1);

    /// <summary>A placed slot — display column (0-based) + sub-row.</summary>
    public static PillSlot At(int col, int subRow) => new(col, subRow);

    /// <summary>True when <see cref="Column"/> is the tray sentinel.</summary>
    public bool IsInTray => Column == null && SubRow == null;

    /// <summary>True when the pill has a real (non-sentinel) cell assignment.</summary>
    public bool IsPlaced => Column is { } c && SubRow is { } r && c >= 0;
}

/// <summary>
/// Runtime pill placement for one <see cref="DisplayLayout"/>: each pill is in
/// the tray or occupying a cell. This type never touches the layout's cell
/// arrays: <see cref="HydrateColumn"/> reads an existing
/// <see cref="DisplayColumn.Cells"/> array and binds its non-empty slots here,
/// and <see cref="BuildColumnCells"/> builds a fresh one back out.
///
/// A cell holds exactly one pill: placing onto an occupied cell is refused
/// (<see cref="TryPlace"/> returns false, <see cref="PillAtSlot"/> still names
/// the resident) — there is no swap.
/// </summary>
public sealed class PillPlacement
{
    /// <summary>
    /// The key set is fixed at construction. Every query filters this whole map, so its cost grows
    /// with the pill count.
    /// </summary>
    private readonly Dictionary<string, PillSlot> _slots = new();

    /// <summary>Seed with the current pill set; every pill starts in the tray.</summary>
    public PillPlacement(IEnumerable<string> pillIds)
    {
        // Assigning through the indexer collapses a repeated id into one entry instead of
        // throwing.
        foreach (var id in pillIds) _slots[id] = PillSlot.Tray;
    }

    /// <summary>
    /// A pill's current slot, or <see cref="PillSlot.Unknown"/> if absent. See
    /// <c>PillSlot</c>'s own doc for how tray/cell state is encoded.
    /// </summary>
    public PillSlot SlotOf(string pillId)
        => _slots.TryGetValue(pillId, out var s) ? s : PillSlot.Unknown;

    /// <summary>All pills currently in the tray (<see cref="PillSlot.IsInTray"/>).</summary>
    public IReadOnlyList<string> PillsInTray
        => _slots.Where(kv => kv.Value.IsInTray).Select(kv => kv.Key).ToList();

    /// <summary>All pills currently on display column <paramref name="col"/>.</summary>
    public IReadOnlyList<string> PillsInColumn(int col)
        => _slots.Where(kv => kv.Value.Column == col).Select(kv => kv.Key).ToList();

    /// <summary>The pill at a specific cell, or null if unclaimed.</summary>
    public string? PillAtSlot(int col, int subRow)
        => _slots.Where(kv => kv.Value.Column == col && kv.Value.SubRow == subRow)
                 .Select(kv => kv.Key)
                 .FirstOrDefault();

    /// <summary>
    /// Every pill whose recorded slot points at a sub-row at or beyond
    /// <paramref name="newRowCount"/> in column <paramref name="col"/> — i.e.
    /// the pills that would dangle off the grid if the column were resized to
    /// <paramref name="newRowCount"/>, so the caller can send them back to the
    /// tray via <see cref="ReturnToTray"/> instead of letting
    /// <see cref="BuildColumnCells"/>'s bounds guard silently drop them.
    /// </summary>
    public IReadOnlyList<string> PillsOverflowingInColumn(int col, int newRowCount)
        => _slots.Where(kv => kv.Value.Column == col
                              && kv.Value.SubRow is { } r
                              && r >= newRowCount)
                 .Select(kv => kv.Key)
                 .ToList();

    /// <summary>
    /// Hydrate <paramref name="col"/>'s displayed cells from an existing
    /// <see cref="DisplayColumn.Cells"/> array and bind every non-empty slot
    /// naming a known pill to this column.
    /// </summary>
    public void HydrateColumn(int col, IReadOnlyList<string> cells)
    {
        // Each non-empty cell binds its pill to (col, r), using the cell's array index as the
        // sub-row. A pill named in two columns ends up in whichever column is hydrated last. Pills
        // already bound to this column but absent from the cells keep their binding.
        for (int r = 0; r < cells.Count; r++)
        {
            string? id = cells[r];
            if (string.IsNullOrEmpty(id)) continue;
            if (!_slots.ContainsKey(id)) continue;   // unknown id — leave tray (default)
            _slots[id] = PillSlot.At(col, r);
        }
    }

    /// <summary>
    /// Build a fresh <c>string[rowCount]</c> cell array from every pill
    /// currently bound to <paramref name="col"/> (empty string for unclaimed
    /// cells). Pills returned to the tray via <see cref="ReturnToTray"/> no
    /// longer appear, so no stale handle survives.
    /// </summary>
    public string[] BuildColumnCells(int col, int rowCount)
    {
        // A zero or negative row count gives an empty array, so a zero-row column never holds a
        // pill.
        if (rowCount <= 0) return Array.Empty<string>();
        var cells = new string[rowCount];
        for (int i = 0; i < rowCount; i++) cells[i] = "";
        foreach (var kv in _slots)
        {
            if (kv.Value.Column != col) continue;
            // Bindings outside 0..rowCount−1 are skipped, which is why overflowing pills should go
            // back to the tray first. If two pills share a sub-row, the later one in dictionary
            // enumeration order takes the cell.
            if (kv.Value.SubRow is not {} r || r < 0 || r >= rowCount) continue;
            cells[r] = kv.Key;
        }
        return cells;
    }

    /// <summary>
    /// Bind <paramref name="pillId"/> to column <paramref name="col"/> at
    /// sub-row <paramref name="subRow"/> — unconditionally: the caller fixes
    /// the grid (which must fit the drop) before placing. Always succeeds for
    /// a pill in the map; false means the id is unknown.
    /// </summary>
    /// <remarks><see cref="TryPlace"/> is the occupancy-aware form.</remarks>
    public bool Place(string pillId, int col, int subRow)
    {
        // Occupancy isn't checked, so any pill already at that cell keeps its binding, and both
        // pills then report the same cell.
        if (!_slots.ContainsKey(pillId)) return false;
        _slots[pillId] = PillSlot.At(col, subRow);
        return true;
    }

    /// <summary>
    /// Bind <paramref name="pillId"/> to a cell — only if it is empty
    /// (re-dropping the pill onto its own cell succeeds). A cell holds one
    /// pill; there is no swap — a populated cell refuses the drop. Returns
    /// false for an unknown pill id or an occupied cell.
    /// </summary>
    public bool TryPlace(string pillId, int col, int subRow)
    {
        if (!_slots.ContainsKey(pillId)) return false;
        // The resident is found through PillAtSlot, and a pill dropped onto its own cell rebinds
        // to it and succeeds. For example, with p_1 at (0,1), TryPlace(p_2, 0, 1) returns false
        // and leaves both pills where they were.
        if (PillAtSlot(col, subRow) is { } resident && resident != pillId)
            return false;
        _slots[pillId] = PillSlot.At(col, subRow);
        return true;
    }

    /// <summary>Bind a pill to the tray sentinel. Returns false for an unknown pill id.</summary>
    public bool ReturnToTray(string pillId)
    {
        if (!_slots.ContainsKey(pillId)) return false;
        // The id stays in the map, so it appears in PillsInTray and can be placed again.
        _slots[pillId] = PillSlot.Tray;
        return true;
    }
}
