/*
 * The startup check behind MainWindow.RunAssemblyHashCheck: hashes the
 * WELVALIX.Core.dll the app loaded and the copies of that assembly built under the repository, and
 * stops startup when none of them has the same bytes, so the app never runs against a core built
 * from other sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace WELVALIX.App.Views;

/// <summary>Compares the loaded core assembly with the copies built from this repository.</summary>
public static class AssemblyHashCheck
{
    /// <summary>
    /// Returns when a candidate other than the loaded file itself has the same SHA-256 as the
    /// loaded file, and throws <see cref="InvalidOperationException"/> otherwise (also when there
    /// is no other candidate). MainWindow rethrows that exception, so startup ends.
    /// </summary>
    public static void EnsureMatch(string loadedPath, IEnumerable<string> candidates)
    {
        var loadedFull = Path.GetFullPath(loadedPath);
        var loadedHash = Hash(loadedFull);
        foreach (var candidate in candidates)
        {
            // The loaded file always matches itself, so it proves nothing and is skipped.
            if (string.Equals(Path.GetFullPath(candidate), loadedFull, StringComparison.Ordinal)) continue;
            if (Hash(candidate) == loadedHash) return;
        }
        throw new InvalidOperationException(
            "The loaded WELVALIX.Core.dll (" + loadedFull + ") matches no WELVALIX.Core.dll built in this " +
            "repository. Rebuild the solution (dotnet build WELVALIX.sln) and start the app again.");
    }

    /// <summary>Hex SHA-256 of a file's bytes.</summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
}
