/*
 * Shows a startup splash from a second copy of the application. The parent calls
 * StartupSplashProcess.TryLaunch, which starts the same executable with --splash. It then replaces
 * Console.Out and Console.Error with SplashConsoleWriter tees that copy every write into the
 * child's standard input. In the child, SplashApp opens a SplashWindow, and a background thread
 * feeds it each line read from stdin. Stop restores the original writers and closes the pipe; the
 * child's read then ends and it shuts itself down, and a child still running at that moment is
 * killed.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using WELVALIX.App.Views;

namespace WELVALIX.App.Startup;

/// <summary>
/// Minimal Avalonia application that hosts ONLY the splash window.
/// Used by the child WELVALIX process when launched with <c>--splash</c>.
/// Reads line-delimited text from stdin (fed by the parent process) and
/// passes each line through to the splash status text. When the parent
/// closes stdin, the splash app shuts down.
///
/// This launches BEFORE the main app's Avalonia runtime has fully
/// spun up — so even on a slow startup the splash appears almost
/// instantly on screen.
/// </summary>
public sealed class SplashApp : Application
{
    public override void Initialize()
    {
        // Only the Fluent theme is registered for this process; no other styles are added here.
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Without a classic desktop lifetime no window is created and stdin is never read.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var win = new SplashWindow();
            desktop.MainWindow = win;

            // Background reader: forwards every line from stdin to the splash text.
            StartStdinReader(win, desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    // ───── stdin reader ─────
    private static void StartStdinReader(SplashWindow win, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // A dedicated thread is used because Console.In.ReadLine blocks until a full line or the
        // end of input arrives.
        var t = new Thread(() =>
        {
            try
            {
                string? line;
                // ReadLine returns null once the parent closes the pipe, which ends the loop. Each
                // line is handed to AppendLine from this reader thread.
                while ((line = Console.In.ReadLine()) != null)
                {
                    win.AppendLine(line);
                }
            }
            catch { /* stdin closed = parent exited; fall through to shutdown */ }

            // Parent process closed stdin (or read errored) — shutdown splash.
            try { Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0)); }
            catch { }
        })
        {
            // A background thread does not keep the process alive, so a read still blocked on
            // stdin cannot hold up shutdown.
            IsBackground = true,
            Name = "splash-stdin"
        };
        t.Start();
    }
}

/// <summary>
/// Wraps a <see cref="TextWriter"/> so that every Write/WriteLine call is
/// also forwarded to an additional receiver. Used to tee the parent
/// process console into the splash-window child's stdin pipe without
/// disturbing the normal console behaviour.
///
/// Concurrent writes from multiple threads are serialised through the
/// shared gate lock — the parent process writes from the main thread
/// init code AND from backend worker threads, so the tee path must
/// handle cross-thread send safely.
/// </summary>
internal sealed class SplashConsoleWriter : TextWriter
{
    /// <summary>
    /// _inner is the original console writer and _tee is the child's stdin. _gate is the same lock
    /// object for both the stdout and stderr wrappers, because both tee into one pipe.
    /// </summary>
    private readonly TextWriter _inner;
    private readonly TextWriter _tee;
    private readonly object _gate;

    public SplashConsoleWriter(TextWriter inner, TextWriter tee, object gate)
    {
        _inner = inner;
        _tee = tee;
        _gate = gate;
    }

    public override System.Text.Encoding Encoding => _inner.Encoding;

    /// <summary>
    /// Only the tee write is locked; the inner write happens first, outside the lock. A failing tee
    /// write is swallowed, so a closed pipe never breaks normal console output.
    /// </summary>
    public override void Write(char value)
    {
        _inner.Write(value);
        lock (_gate)
        {
            try { _tee.Write(value); } catch { /* splash pipe closed — ignore */ }
        }
    }

    public override void Write(string? value)
    {
        _inner.Write(value);
        // Holding _gate for the whole string keeps it contiguous in the pipe even when another
        // thread writes at the same time.
        lock (_gate)
        {
            try { _tee.Write(value); } catch { /* splash pipe closed — ignore */ }
        }
    }

    public override void Flush()
    {
        _inner.Flush();
        lock (_gate)
        {
            try { _tee.Flush(); } catch { }
        }
    }
}

/// <summary>
/// Helper for the main (parent) process — launches the splash window
/// in a separate process and pipes console output to it line by line.
///
/// Pattern:
/// 1. Parent calls <see cref="TryLaunch"/> as its very first action.
/// 2. <see cref="Stop"/> is called once the main window is visible.
///
/// Console redirection (Console.SetOut/SetError) tees every write to
/// both the parent's original console AND the child's stdin. This is
/// what lets ALL init writes — synchronous and async, main-thread and
/// worker-thread — appear in the splash window.
/// </summary>
public static class StartupSplashProcess
{
    /// <summary>
    /// The child process; null before launch, after a failed start and after Stop.
    /// </summary>
    private static System.Diagnostics.Process? _proc;

    // Process-global lock that serialises tee writes from the parent process.
    // Backend init writes on background threads can race main-thread writes;
    // without this lock interleaved bytes corrupt the line semantics on the
    // child side (the child does Console.In.ReadLine and expects atomic lines).
    private static readonly object _gate = new();
    /// <summary>
    /// The writers saved at launch so Stop can put them back; null whenever no tee is installed.
    /// </summary>
    private static TextWriter? _origOut;
    private static TextWriter? _origErr;

    /// <summary>
    /// Spawn the splash process. Safe to call even if it fails — falls back
    /// silently to no splash window. Tees Console.Out and Console.Error
    /// to the child so all writes appear in the splash window.
    /// </summary>
    public static void TryLaunch()
    {
        try
        {
            // Environment.ProcessPath is the running executable, so the child is this same program
            // started with --splash. With no path, launch returns and there is no splash.
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--splash",
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
            };

            // Process.Start can return null; then no tee is installed and console output stays
            // unchanged.
            _proc = System.Diagnostics.Process.Start(psi);
            if (_proc == null) return;

            var stdin = _proc.StandardInput;
            // AutoFlush pushes each write straight into the pipe, so the child sees lines as they
            // are written rather than when a buffer fills.
            stdin.AutoFlush = true;

            // Tee parent console output to splash process stdin.
            // IMPORTANT: capture the original writers BEFORE replacing them.
            // The SplashConsoleWriter wrapper must not become the "inner" of itself.
            lock (_gate)
            {
                _origOut = Console.Out;
                _origErr = Console.Error;
                Console.SetOut(new SplashConsoleWriter(_origOut, stdin, _gate));
                Console.SetError(new SplashConsoleWriter(_origErr, stdin, _gate));
            }

            // Visible immediately — "WELVALIX starting" is the first splash line.
            Console.WriteLine("WELVALIX starting");
        }
        catch
        {
            // Any failure after the start undoes the partial setup: Stop restores whichever
            // writers were swapped and closes or kills the child.
            Stop();
        }
    }

    public static void Stop()
    {
        // Taken under _gate so no tee write can run in the middle of swapping the writers back.
        lock (_gate)
        {
            // Restore original console writers FIRST so any subsequent
            // writes (e.g. from a shutdown path) don't target a dead pipe.
            try { if (_origOut != null) Console.SetOut(_origOut); } catch { }
            try { if (_origErr != null) Console.SetError(_origErr); } catch { }
            _origOut = null;
            _origErr = null;

            // Closing stdin ends the child's ReadLine loop, and the child then posts its own
            // shutdown. The Kill runs straight after, if the child has not exited by then.
            try { _proc?.StandardInput.Close(); } catch { }
            try { if (_proc?.HasExited == false) _proc.Kill(); } catch { }
            try { _proc?.Dispose(); } catch { }
            // With the fields cleared, calling Stop again has no further effect.
            _proc = null;
        }
    }
}
