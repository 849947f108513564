/*
 * Produces and checks 8-character calibration IDs drawn from a 34-symbol set, which gives 34^8,
 * about 1.79 × 10^12, possible IDs.
 */
using System.Security.Cryptography;

namespace WELVALIX.Instrument.Cal;

/// <summary>
/// The Cal Cert ID is a RANDOM, unpredictable string stamped at every
/// calibration: 8 characters over the alphabet 0-9 A-Z minus I and O
/// (34 symbols).
/// </summary>
public static class WelvalixCalCertId
{
    /// <summary>34-symbol alphabet: uppercase alphanumerics minus the
    /// look-alikes I and O.</summary>
    public const string Charset = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>Generate a fresh random Cal Cert ID. Uses a cryptographic
    /// random source by default; pass an explicit instance for seeded
    /// determinism in a test.</summary>
    public static string Generate(Random? rng = null)
    {
        var chars = new char[8];
        // Each character is a uniform index into Charset. RandomNumberGenerator.GetInt32 is used
        // when no Random is passed; otherwise the caller's Random is used, so the same seed
        // repeats the same ID.
        for (int i = 0; i < chars.Length; i++)
            chars[i] = Charset[rng != null ? rng.Next(Charset.Length) : RandomNumberGenerator.GetInt32(Charset.Length)];
        return new string(chars);
    }

    /// <summary>True for an 8-character all-<see cref="Charset"/> string.
    /// Validity is strict and case-sensitive.</summary>
    public static bool IsValid(string id)
        => id is { Length: 8 } && id.All(ch => Charset.Contains(ch));
}
