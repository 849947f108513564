/*
 * Defines the message type, source tag and field key that carry a list of installed client
 * uniqueIds between processes. Build creates a message of that type with the list stored under the
 * shared key, and TryParse reads it back on the receiving side. TryParse accepts several runtime
 * shapes for the list, because a locally built message and one deserialized from JSON hold the
 * field differently.
 */
using System.Collections;
using System.Text.Json;
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.UI;

/// <summary>
/// The cross-process signal carrying the uniqueIds of the clients installed
/// for an experiment. This class only defines the message vocabulary that
/// both the sending and the receiving side share.
/// </summary>
public static class ExperimentHostsChangedMessage
{
    /// <summary>Message type broadcast after the experiment's clients are installed.</summary>
    public const string TypeName = "experimentHostsChanged";

    /// <summary>Src tag of the message.</summary>
    public const string SrcName = "epic.experiment";

    /// <summary>The pinned Fields key for the broadcast uniqueId list — one shared definition for both sides.</summary>
    public const string FieldKey = "uniqueIds";

    /// <summary>Builds the broadcast message carrying the (possibly single-element) installed-client uniqueId list.</summary>
    public static WelvalixMessage Build(IEnumerable<string> uniqueIds) => new WelvalixMessage
    {
        T = WelvalixMessage.NowMicroseconds(),
        Type = TypeName,
        Src = SrcName,
        Fields =
        {
            [FieldKey] = uniqueIds.ToArray(),
        },
    };

    /// <summary>
    /// Tolerates every representation a received uniqueId list may take — a JSON array
    /// deserializes as <see cref="JsonElement"/> (the field is typed <c>object</c>), whereas a
    /// directly-constructed message may still hold a runtime <c>string[]</c>, <c>object[]</c>
    /// or other sequence; all are handled rather than assuming one.
    /// </summary>
    public static bool TryParse(WelvalixMessage message, out string[] uniqueIds)
    {
        // The out value is set first, so every false return still hands back an empty array rather
        // than null.
        uniqueIds = Array.Empty<string>();
        // Messages of another type, or without the key, are rejected before the field itself is
        // looked at.
        if (message.Type != TypeName) return false;
        if (!message.Fields.TryGetValue(FieldKey, out var raw)) return false;

        switch (raw)
        {
            // string[] must be tested before object[], because array covariance makes a string[]
            // also an object[]. This case returns the same array instance without copying it.
            case string[] typed:
                uniqueIds = typed;
                return true;
            case object[] boxed:
                // Non-string elements, including nulls, are dropped silently; for example, { "a",
                // 3, null } gives ["a"].
                uniqueIds = boxed.OfType<string>().ToArray();
                return true;
            case System.Text.Json.JsonElement jsonElement:
                // A JSON value that isn't an array counts as failure, while an empty array still
                // succeeds with zero ids.
                if (jsonElement.ValueKind != System.Text.Json.JsonValueKind.Array) return false;
                var strings = new List<string>();
                foreach (var item in jsonElement.EnumerateArray())
                {
                    // Only string items are kept; numbers, objects and JSON nulls inside the array
                    // are skipped.
                    if (item.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        string? s = item.GetString();
                        if (s != null) strings.Add(s);
                    }
                }
                uniqueIds = strings.ToArray();
                return true;
            // Any other sequence, such as a List<string>, is read item by item, and only strings
            // are kept.
            case IEnumerable seq:
                var collected = new List<string>();
                foreach (var item in seq)
                    if (item is string s) collected.Add(s);
                uniqueIds = collected.ToArray();
                return true;
            default:
                return false;
        }
    }
}
