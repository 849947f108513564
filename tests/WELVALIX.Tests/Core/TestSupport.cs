// Shared plumbing for the Core tests: a self-deleting temp folder, the repo root found by walking up
// from the test's base directory, and a thread-safe log of bus messages.
using WELVALIX.Core.Comms;

namespace WELVALIX.Tests.Core;

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("welvalix-test-").FullName;

    public string Sub(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal static class RepoRoot
{
    public static string Find()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            if (File.Exists(System.IO.Path.Combine(d.FullName, "WELVALIX.sln"))
                && Directory.Exists(System.IO.Path.Combine(d.FullName, "instruments")))
                return d.FullName;
        }
        throw new DirectoryNotFoundException("No WELVALIX.sln above " + AppContext.BaseDirectory);
    }
}

internal sealed class BusLog : IMessageConsumer
{
    private readonly List<WelvalixMessage> _seen = [];

    public void OnMessage(WelvalixMessage message)
    {
        lock (_seen) _seen.Add(message);
    }

    public List<WelvalixMessage> Of(string type)
    {
        lock (_seen) return _seen.Where(m => m.Type == type).ToList();
    }
}
