/*
 * Turns a cue enum value into a .wav resource bundled with the app and hands it to Win32 PlaySound
 * from memory. Play checks the master switch and the platform, asks PinnedBuffer for an address,
 * and plays only when that address is non-zero. PinnedBuffer loads each asset once through
 * LoadAsset, pins the bytes and caches the handle per sound under a lock, so later plays reuse the
 * same buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace WELVALIX.App.Audio;

/// <summary>
///     Plays the bundled cue sounds (.wav) asynchronously on Windows
///     via the Win32 <c>PlaySound</c> API, preloading each as a pinned
///     in-memory buffer with <c>SND_MEMORY</c>. Playback failures are
///     ignored; on other platforms nothing is played.
/// </summary>
public sealed class WelvalixSoundPlayer
{
    /// <summary>
    /// These are Win32 PlaySound flags: return before playback ends, play nothing instead of the
    /// system default when the sound cannot be played, and treat the pointer as a whole in-memory
    /// file image.
    /// </summary>
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;

    public static WelvalixSoundPlayer Instance { get; } = new();

    /// <summary>
    ///     Master switch. When false,
    ///     <see cref="Play" /> is a no-op.
    /// </summary>
    public bool Enabled { get; set; } = true;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(nint pszSound, nint hmod, uint fdwSound);

    private readonly Dictionary<WelvalixSound, GCHandle> _pinned = new();
    private readonly object _lock = new();

    private WelvalixSoundPlayer()
    {
    }

    /// <summary>Asynchronously plays a sound; returns immediately.</summary>
    public void Play(WelvalixSound sound)
    {
        if (!Enabled || !OperatingSystem.IsWindows())
            return;

        // Any exception from loading or from the native call is swallowed, so Play never throws to
        // its caller.
        try
        {
            var ptr = PinnedBuffer(sound);

            if (ptr != nint.Zero)
                PlaySound(ptr, nint.Zero, SND_MEMORY | SND_ASYNC | SND_NODEFAULT);
        }
        catch
        {
        }
    }

    private nint PinnedBuffer(WelvalixSound sound)
    {
        lock (_lock)
        {
            if (_pinned.TryGetValue(sound, out var gch))
                return gch.IsAllocated ? gch.AddrOfPinnedObject() : nint.Zero;

            var bytes = LoadAsset(AssetName(sound));

            if (bytes == null || bytes.Length == 0)
            {
                // A default handle is cached for a missing or empty asset. Its IsAllocated is
                // false, so later calls return zero without trying the load again.
                _pinned[sound] = default;

                return nint.Zero;
            }

            // Pinning keeps the array at a fixed address, which matters because asynchronous
            // PlaySound keeps reading it after the call has returned.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            _pinned[sound] = handle;

            return handle.AddrOfPinnedObject();
        }
    }

    /// <summary>Logical .wav file name (without extension) for each sound.</summary>
    private static string AssetName(WelvalixSound s)
    {
        return s switch
        {
            WelvalixSound.CaptureSignature => "capturesignature",
            WelvalixSound.CaptureComplete  => "capturecomplete",
            WelvalixSound.TestGood         => "testgood",
            WelvalixSound.TestBad          => "testbad",
            _                         => ""
        };
    }

    private static byte[]? LoadAsset(string name)
    {
        try
        {
            using var stream = AssetLoader.Open(
                new Uri($"avares://WELVALIX26.App/Assets/Sounds/{name}.wav"));

            using var ms = new MemoryStream();
            stream.CopyTo(ms);

            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
