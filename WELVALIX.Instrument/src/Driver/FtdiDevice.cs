/*
 * Wraps one D2XX handle for the instrument link. Static enumeration lists attached devices, and
 * Open picks one by enumeration index and configures the serial line. The instance methods then
 * stream bytes, report queue depth, and read or write EEPROM words. Every FT status failure sets
 * _isOpen to false, after which reads, writes and status calls return their closed values until
 * Open runs again. Writes, port cycling, EEPROM writes and Close serialize on _writeLock; reads
 * and status queries do not take it.
 */
using System.Runtime.InteropServices;

namespace WELVALIX.Instrument.Driver;

public sealed class FtdiDevice : IDisposable
{
    private IntPtr _handle;
    private bool _isOpen;

    public bool IsOpen => _isOpen;

    public static FtdiDeviceInfo[] EnumerateDevices()
    {
        // Re-assert the default FTDI VID/PID before the enumeration.
        // FT_SetVIDPID is optional on some driver builds — don't let the
        // missing export block enumeration.
        try
        {
            FtdiDriver.FT_SetVIDPID(VID, PID);
        }
        catch (EntryPointNotFoundException)
        {
            // The driver keeps its default VID/PID; nothing to do here.
        }
        // A failed list call and an empty list both give an empty array; otherwise count is the
        // list size that the index loop below runs over.
        if (FtdiDriver.FT_CreateDeviceInfoList(out var count) != FtdiDriver.FT_OK || count == 0)
            return [];

        var results = new FtdiDeviceInfo[count];
        for (uint i = 0; i < count; i++)
        {
            // Serial and description are read into 64-byte buffers, and a buffer left zeroed
            // decodes to an empty string.
            byte[] serialBuf = new byte[64];
            byte[] descBuf = new byte[64];
            FtdiDriver.FT_GetDeviceInfoDetail(i, out _, out _, out _, out _, serialBuf, descBuf, out _);
            // Index is the enumeration position that Open expects as its deviceIndex.
            results[i] = new FtdiDeviceInfo
            {
                Index = i,
                SerialNumber = ReadAsciiCString(serialBuf),
                Description = ReadAsciiCString(descBuf),
            };
        }
        return results;
    }

    /// <summary>
    /// Decode a NUL-terminated ASCII serial / description buffer. A buffer
    /// holding any non-printable byte before the NUL yields an empty string.
    /// </summary>
    private static string ReadAsciiCString(byte[] buf)
    {
        // Scans to the first NUL. A buffer with no NUL is decoded over all 64 bytes, and a leading
        // NUL gives an empty string.
        int nulIdx = 0;
        while (nulIdx < buf.Length && buf[nulIdx] != 0)
            nulIdx++;
        if (nulIdx == 0)
            return string.Empty;
        // Reject any pad bytes: real serials/descriptions are printable ASCII.
        for (int i = 0; i < nulIdx; i++)
        {
            byte b = buf[i];
            // Printable ASCII is 0x20..0x7E, and one byte outside that range discards the whole
            // value rather than trimming it.
            if (b < 0x20 || b > 0x7E)
                return string.Empty;
        }
        return System.Text.Encoding.ASCII.GetString(buf, 0, nulIdx);
    }

    /// <summary>
    /// Guards _handle and _isOpen on the writing, cycling and closing paths, so a batch or an
    /// EEPROM word is never interleaved with another write or a Close.
    /// </summary>
    private readonly object _writeLock = new();

    public const uint VID = 0x0403;
    public const uint PID = 0x6015;
    public const uint BAUD_RATE = 250000;

    // EEPROM user-area bounds used for the calibration text.
    public const uint CalUserAreaStart = EepromTextWriter.UserAreaStart;
    /// <summary>
    /// 0x80..0x3FF inclusive is 896 words, which is room for 1792 characters of calibration text.
    /// The start equals EepromTextWriter.UserAreaStart, so the writer's guard accepts it.
    /// </summary>
    public const uint CalUserAreaEnd = 0x3FF;

    /// <summary>Total bytes read from the FT device handle.</summary>
    public long BytesIn { get; private set; }

    /// <summary>Total bytes acknowledged written to the FT device handle.</summary>
    public long BytesOut { get; private set; }

    public void Open(uint deviceIndex = 0)
    {
        // Re-enumerate before opening so the index refers to a device that
        // is currently visible.
        try
        {
            FtdiDriver.FT_SetVIDPID(VID, PID);
        }
        catch (EntryPointNotFoundException)
        {
            // FT_SetVIDPID is missing on some driver builds — tolerate it.
        }
        FtdiDriver.FT_CreateDeviceInfoList(out var placements);
        Console.WriteLine($"[WELVALIX-DIAG] FtdiDevice.Open(index={deviceIndex}): re-enumerated, {placements} device(s) visible");
        // _isOpen becomes true only after FT_Open succeeds; a failure throws and leaves the device
        // closed.
        uint status = FtdiDriver.FT_Open(deviceIndex, out _handle);
        if (status != FtdiDriver.FT_OK)
            throw new IOException($"FTDI FT_Open failed with status {status}");
        _isOpen = true;
        // Line settings are 250000 baud, 8 data bits, 1 stop bit, no parity and no flow control,
        // followed by 32768-byte USB transfer sizes in both directions.
        FtdiDriver.FT_SetBaudRate(_handle, BAUD_RATE);
        FtdiDriver.FT_SetDataCharacteristics(_handle, FtdiDriver.FT_BITS_8, FtdiDriver.FT_STOP_BITS_1, FtdiDriver.FT_PARITY_NONE);
        FtdiDriver.FT_SetFlowControl(_handle, FtdiDriver.FT_FLOW_NONE, 0, 0);
        FtdiDriver.FT_SetUSBParameters(_handle, 32768, 32768);
        // Block reads (≤1000 ms) instead of polling when idle. Once a stream
        // is established the read returns before the timeout.
        FtdiDriver.FT_SetTimeouts(_handle, 1000, 1000);
    }

    /// <summary>
    /// Read up to <paramref name="count"/> bytes into <paramref name="buffer"/>.
    /// Returns the actual byte count, 0 if the device is closed or no data
    /// arrived before the read timeout, or -1 on a hard FTD2XX error.
    /// </summary>
    public int Read(byte[] buffer, int count)
    {
        if (!_isOpen)
            return 0;
        // Under the read timeout (1000 ms after Open), this can block for up to that long. It can
        // return fewer bytes than requested, including 0.
        uint status = FtdiDriver.FT_Read(_handle, buffer, (uint)count, out uint bytesRead);
        if (status != FtdiDriver.FT_OK)
        {
            // Marks the device closed, so every later call returns its closed value until Open
            // runs again.
            _isOpen = false;
            return -1;
        }
        BytesIn += bytesRead;
        return (int)bytesRead;
    }

    public int Write(byte[] buffer, int count)
    {
        // The lock is taken before the _isOpen check, so a concurrent Close cannot clear the
        // handle between the check and FT_Write.
        lock (_writeLock)
        {
            if (!_isOpen)
                return 0;
            uint status = FtdiDriver.FT_Write(_handle, buffer, (uint)count, out uint bytesWritten);
            if (status != FtdiDriver.FT_OK)
            {
                _isOpen = false;
                return -1;
            }
            BytesOut += bytesWritten;
            return (int)bytesWritten;
        }
    }

    /// <summary>
    /// Force Windows to disconnect-then-re-enumerate the FTDI device by
    /// calling FT_CyclePort.
    ///
    /// FT_CyclePort invalidates the handle, so _isOpen is set false here to
    /// force the owner layer to do a fresh Open.
    ///
    /// Returns the raw FT_STATUS so callers can log/branch on it.
    /// </summary>
    public uint CyclePort()
    {
        lock (_writeLock)
        {
            if (!_isOpen)
                return 0; // FT_OK — already invalid is success-equivalent
            uint status = FtdiDriver.FT_CyclePort(_handle);
            // Cleared even when the cycle call fails, so the owner must reopen in either case.
            _isOpen = false;
            Console.WriteLine($"[WELVALIX-DIAG] FtdiDevice.CyclePort: status={status} (device re-enumerating)");
            return status;
        }
    }

    /// <summary>
    /// Write a batch of payloads under a single acquisition of the internal
    /// write lock. Same per-payload FT_Write semantics as
    /// <see cref="Write"/>, but the entire batch is one contiguous transaction:
    /// no other thread can interleave a different write between packets.
    /// </summary>
    /// <returns>Total bytes acknowledged across the batch (sum over packets).
    /// -1 on first FT status error after marking <see cref="_isOpen"/>
    /// false (same behaviour as Write).</returns>
    public int WriteBatches(IReadOnlyList<byte[]> batches)
    {
        lock (_writeLock)
        {
            if (!_isOpen)
                return 0;
            int total = 0;
            // Packets go out in list order. On the first failure the method returns -1, and the
            // bytes already acknowledged for earlier packets are not reported, though BytesOut
            // still counts them.
            foreach (var buffer in batches)
            {
                uint status = FtdiDriver.FT_Write(_handle, buffer, (uint)buffer.Length, out uint written);
                if (status != FtdiDriver.FT_OK)
                {
                    _isOpen = false;
                    return -1;
                }
                BytesOut += written;
                total += (int)written;
            }
            return total;
        }
    }

    public int BytesAvailable()
    {
        if (!_isOpen)
            return 0;
        // Only the receive-queue depth is returned, and -1 also marks the device closed.
        uint status = FtdiDriver.FT_GetStatus(_handle, out uint rxBytes, out _, out _);
        if (status != FtdiDriver.FT_OK)
        {
            _isOpen = false;
            return -1;
        }
        return (int)rxBytes;
    }

    /// <summary>
    /// Change the FT device's read/write timeouts; ignored while closed.
    /// </summary>
    public void SetTimeouts(int readMs, int writeMs)
    {
        if (!_isOpen)
            return;
        // Applies until the next SetTimeouts call or a fresh Open, which restores 1000/1000 ms.
        FtdiDriver.FT_SetTimeouts(_handle, (uint)readMs, (uint)writeMs);
    }

    /// <summary>
    /// Snapshot of the read/write queue depth; (-1, -1) when closed or on
    /// an FTD2XX error.
    /// </summary>
    public (int RxBytes, int TxBytes) QueueStatus()
    {
        if (!_isOpen)
            return (-1, -1);
        uint status = FtdiDriver.FT_GetStatus(_handle, out uint rx, out uint tx, out _);
        if (status != FtdiDriver.FT_OK)
        {
            _isOpen = false;
            return (-1, -1);
        }
        return ((int)rx, (int)tx);
    }

    /// <summary>
    /// Drop any stale RX bytes the FT chip has buffered. FT_Purge flag
    /// value 1 is RX-only.
    /// </summary>
    public void PurgeRx()
    {
        if (!_isOpen)
            return;
        FtdiDriver.FT_Purge(_handle, 1);
    }

    // FT_ReadEE returns exactly its 16-bit EEPROM word. The first image byte
    // is its low byte and the second byte is its high byte.
    public ushort ReadEeprom(uint address)
    {
        if (!_isOpen)
            throw new IOException("FT_ReadEE on a closed FT230X handle");
        // Unlike the stream methods, a closed device or an FT failure throws here, so a text read
        // stops at the first bad word.
        uint status = FtdiDriver.FT_ReadEE(_handle, address, out ushort raw);
        if (status != FtdiDriver.FT_OK)
        {
            _isOpen = false;
            throw new IOException($"FT_ReadEE failed at 0x{address:X4} (status {status})");
        }
        // Each word counts as two bytes in BytesIn.
        BytesIn += 2;
        return raw;
    }

    public string ReadEepromText(uint startWord, uint endWord)
        => EepromTextReader.Read(ReadEeprom, startWord, endWord);

    public void WriteEeprom(uint address, ushort data)
    {
        lock (_writeLock)
        {
            // A closed device or an FT failure throws, which stops
            // EepromTextWriter partway through its range.
            if (!_isOpen)
                throw new IOException("FT_WriteEE on a closed FT230X handle");
            uint status = FtdiDriver.FT_WriteEE(_handle, address, data);
            if (status != FtdiDriver.FT_OK)
            {
                _isOpen = false;
                throw new IOException($"FT_WriteEE failed at 0x{address:X4} (status {status})");
            }
            BytesOut += 2;
        }
    }

    /// <summary>
    /// Full cal-cert text commit: two bytes per writable 16-bit word across
    /// <see cref="CalUserAreaStart"/>..<see cref="CalUserAreaEnd"/>; the tail past
    /// the text is filled 0x00, which the reader skips.
    /// </summary>
    public int WriteEepromText(string text)
        => EepromTextWriter.Write(WriteEeprom, text, CalUserAreaStart, CalUserAreaEnd);

    public void Close()
    {
        lock (_writeLock)
        {
            if (_handle == IntPtr.Zero)
                return;
            // Resetting the handle while holding the lock keeps a waiting Write or WriteBatches
            // from using it.
            FtdiDriver.FT_Close(_handle);
            _isOpen = false;
            _handle = IntPtr.Zero;
        }
    }

    public void Dispose()
    {
        Close();
    }
}

/// <summary>
/// Result row from EnumerateDevices. An empty string stands for a serial or description that was
/// missing or not printable ASCII.
/// </summary>
public sealed class FtdiDeviceInfo
{
    public uint Index { get; set; }
    public string SerialNumber { get; set; } = "";
    public string Description { get; set; } = "";
}
