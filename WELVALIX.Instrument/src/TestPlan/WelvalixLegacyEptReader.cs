/*
 * Turns a comma-separated legacy plan into an WelvalixPlanFile in a single pass over its lines. Each
 * row is sorted by which columns are filled. A row with column 0 set, an image path and no pin
 * label is a reference row: it only updates the pending plan-wide signature and its mV/Ω/Hz
 * settings. A row with a pin label becomes a pin. Components are created the first time their
 * label appears and reused afterwards, and each pin is appended to the sequence in file order.
 * Missing or malformed cells become 0, Untested or null instead of throwing.
 */
using System.Globalization;
using System.IO;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>One-shot reader for legacy <c>.ept</c> CSV plan files. Normalises
/// legacy strings (Yes/No, pixel X/Y, voltage in mV, etc.) into
/// <see cref="WelvalixPlanFile"/>.</summary>
/// <remarks>
/// Reader is one-way (.ept → .eptjson).
///
/// Captures are flagged with <c>CapturedBy = "imported-from-legacy-CSV"</c>
/// so imported signatures can be told apart from live captures.
/// </remarks>
public static class WelvalixLegacyEptReader
{
    private const string LegacyCapturedBy = "imported-from-legacy-CSV";

    /// <summary>Load a legacy plan and return the new model. Returns
    /// <c>null</c> when the file can't be read — caller handles the modal
    /// error UI.</summary>
    public static WelvalixPlanFile? Load(string path)
    {
        string[] lines;
        // Any read failure, such as a missing file, denied access or a bad path, gives null, so a
        // partial plan is never returned.
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch
        {
            return null;
        }

        WelvalixPlanFile plan = new()
        {
            PlanName = Path.GetFileNameWithoutExtension(path),
            CreatedAt = DateTime.UtcNow.ToString("o"),
            CreatedBy = LegacyCapturedBy,
        };

        // Case-insensitive, so "U1" and "u1" resolve to the same component.
        Dictionary<string, WelvalixPlanComponent> componentsByLabel = new(StringComparer.OrdinalIgnoreCase);

        // Plan-wide signature from a reference row: the next pin row that
        // carries no signature of its own takes it over, together with the
        // reference row's voltage/R/F settings.
        WelvalixPlanSignature? planWideSig = null;
        int testVoltagemV = 0;
        int testResistance = 0;
        int testFrequency = 0;

        for (int li = 0; li < lines.Length; li++)
        {
            string line = lines[li];
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split(',');
            bool invDefined = cols.Length >= 1 && !string.IsNullOrEmpty(cols[0]);
            bool pinDefined = cols.Length >= 8 && !string.IsNullOrEmpty(cols[7]);
            // Column 30 holds the signature's point count; a non-empty cell there means the row
            // carries its own signature.
            bool hasSig = cols.Length >= 31 && !string.IsNullOrEmpty(cols[30]);

            // Only the first non-empty column 12 sets the image and later paths are ignored, so
            // pins read before that row get an empty ImageRef.
            if (plan.Images.Count == 0 && cols.Length >= 13 && !string.IsNullOrEmpty(cols[12]))
            {
                plan.Images.Add(new WelvalixPlanImage
                {
                    Id = "IMG01",
                    Path = NormalisePath(cols[12]),
                });
            }

            // Test voltage is read in millivolts and divided by 1000 when put on a signature, e.g.
            // 5000 becomes 5.0 V; absent or non-numeric cells read as 0.
            int newTestVm = ParseInt(cols, 1);
            int newOhms = ParseInt(cols, 3);
            int newHz = ParseInt(cols, 5);

            bool isReference = invDefined && !pinDefined && cols.Length >= 13 && !string.IsNullOrEmpty(cols[12]);
            if (isReference)
            {
                // Reference layer — set plan-wide signature baseline.
                planWideSig = hasSig ? ParseSignature(cols, newTestVm, newOhms, newHz, plan.CreatedAt) : null;
                // These settings are kept even when the reference row has no signature of its own;
                // they are only applied to a pin that inherits planWideSig.
                testVoltagemV = newTestVm;
                testResistance = newOhms;
                testFrequency = newHz;
                continue;
            }

            // Rows that are neither reference rows nor pin rows are dropped here; they only had
            // the chance to set the image above.
            if (!pinDefined) continue;

            // Pin layer.
            string label = UnescapeLegacyComma(cols[7]);
            // Column 9 is the owning component label and column 10 the pin number; an empty
            // component label leaves ComponentUid empty.
            string compLabel = cols.Length >= 10 ? cols[9] : "";
            int pinNumber = ParseInt(cols, 10);
            WelvalixPlanComponent? comp = null;
            if (!string.IsNullOrEmpty(compLabel))
            {
                if (!componentsByLabel.TryGetValue(compLabel, out comp))
                {
                    comp = new WelvalixPlanComponent { Uid = WelvalixUid.New(), Name = compLabel };
                    componentsByLabel[compLabel] = comp;
                    plan.Components.Add(comp);
                }
            }

            WelvalixPlanPin pin = new()
            {
                Uid = WelvalixUid.New(),
                ComponentUid = comp?.Uid ?? "",
                PinNumber = pinNumber,
                Label = label,
                ImageRef = plan.Images.Count > 0 ? plan.Images[0].Id : "",
                PixelX = ParseDouble(cols, 16),
                PixelY = ParseDouble(cols, 17),
                Zoom = ParseDouble(cols, 15),
                Status = ParseStatus(cols.Length >= 9 ? cols[8] : ""),
                NoTest = string.Equals(cols.Length >= 30 ? cols[29] : "", "Yes", StringComparison.OrdinalIgnoreCase),
            };

            // A row's own signature wins; otherwise the pending plan-wide signature, which may be
            // null, is used.
            WelvalixPlanSignature? sig = hasSig
                ? ParseSignature(cols, newTestVm, newOhms, newHz, plan.CreatedAt)
                : planWideSig;

            if (planWideSig != null && !hasSig)
            {
                // This pin came in signature-suppressed and uses the
                // plan-wide signature. Replicate the voltage/R/F override.
                if (sig != null)
                {
                    sig.TestVoltageV = testVoltagemV / 1000.0;
                    sig.ResistanceOhms = testResistance;
                    sig.FrequencyHz = testFrequency;
                }
                // Clearing it means only the first signature-less pin after a reference row
                // inherits the signature; later ones get null until another reference row sets it
                // again.
                planWideSig = null;
            }

            pin.GoldenSignature = sig;
            plan.Pins.Add(pin);
            // Sequence numbers are 1-based and follow file order, e.g. the third pin added gets 3.
            plan.Sequence.Add(new WelvalixPlanSequenceEntry { Sequence = plan.Sequence.Count + 1, Uid = pin.Uid });
        }

        return plan;
    }

    private static WelvalixPlanSignature? ParseSignature(string[] cols, int testV, int testR, int testF, string isoNow)
    {
        if (cols.Length <= 30) return null;
        if (!int.TryParse(cols[30], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) return null;
        if (count <= 0) return null;
        // Worked example: a count of 3 needs at least 37 columns, with pairs at 31/32, 33/34 and
        // 35/36; a shorter row yields null rather than a partial trace.
        int expected = 31 + count * 2;
        if (cols.Length < expected) return null;

        double[] v = new double[count];
        double[] i = new double[count];
        for (int k = 0; k < count; k++)
        {
            int colIdx = 31 + k * 2;
            v[k] = ParseDoubleRaw(cols[colIdx]);
            i[k] = ParseDoubleRaw(cols[colIdx + 1]);
        }

        return new WelvalixPlanSignature
        {
            V = v,
            I = i,
            TestVoltageV = testV / 1000.0,
            ResistanceOhms = testR,
            FrequencyHz = testF,
            CapturedAt = isoNow,
            CapturedBy = LegacyCapturedBy,
        };
    }

    /// <summary>
    /// Matching ignores case. Empty or unknown text maps to Untested, and both "NoTest" and "No
    /// Test" map to NoTest.
    /// </summary>
    private static WelvalixPlanPinStatus ParseStatus(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return WelvalixPlanPinStatus.Untested;
        if (raw.Equals("Untested", StringComparison.OrdinalIgnoreCase)) return WelvalixPlanPinStatus.Untested;
        if (raw.Equals("Good", StringComparison.OrdinalIgnoreCase)) return WelvalixPlanPinStatus.Good;
        if (raw.Equals("Bad", StringComparison.OrdinalIgnoreCase)) return WelvalixPlanPinStatus.Bad;
        if (raw.Equals("NoTest", StringComparison.OrdinalIgnoreCase) || raw.Equals("No Test", StringComparison.OrdinalIgnoreCase))
            return WelvalixPlanPinStatus.NoTest;
        return WelvalixPlanPinStatus.Untested;
    }

    private static int ParseInt(string[] cols, int idx)
    {
        // An absent column or non-integer text gives 0, so a missing setting reads as 0 rather
        // than rejecting the row.
        return cols.Length > idx && int.TryParse(cols[idx], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? v : 0;
    }

    private static double ParseDouble(string[] cols, int idx)
    {
        return cols.Length > idx ? ParseDoubleRaw(cols[idx]) : 0;
    }

    private static double ParseDoubleRaw(string raw)
    {
        // Invariant culture makes "1.5" parse the same on any machine locale; failures give 0.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    private static string UnescapeLegacyComma(string s)
    {
        // A comma inside a label would be split as a column separator, so the file holds '£' in
        // its place and it is turned back into a comma here.
        return s.Replace('£', ',');
    }

    /// <summary>
    /// Only backslashes are changed, to forward slashes; nothing else in the path is touched.
    /// </summary>
    private static string NormalisePath(string p) => p.Replace('\\', '/');
}
