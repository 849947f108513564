namespace WELVALIX.Instrument.TestPlan;

/// <summary>The outcome of rebasing a UUT's saved results from one plan revision (<see cref="FromRev"/>) to another (<see cref="ToRev"/>), with the counts of what was added, orphaned, carried, dropped, archived and kept.</summary>
public sealed record WelvalixUutRebaseResult(string FromRev, string ToRev, int NewPins, int OrphanedPins,
    int CarriedPins, int DroppedResults, int ArchivedGoldens, int AmendedKept, int GoldensAdded);
