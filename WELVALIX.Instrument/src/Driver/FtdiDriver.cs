/*
 * Declares the native D2XX calls that the WELVALIX code makes. Every call returns a status code, and
 * only FT_OK means success, so callers check each result. A device is found with
 * FT_CreateDeviceInfoList and then FT_GetDeviceInfoDetail for each index. FT_Open on an index
 * yields the handle that all later calls take. Each handle is a raw IntPtr, so whoever opens it
 * must pass it to FT_Close.
 */
using System.Runtime.InteropServices;

namespace WELVALIX.Instrument.Driver;

/// <summary>
/// P/Invoke wrapper for the FTDI D2XX driver (ftd2xx.dll).
/// Only the handful of calls the WELVALIX needs are exposed – enumerate, open,
/// configure, purge, read/write EEPROM.
/// </summary>
public static class FtdiDriver
{
    /// <summary>
    /// The native library is loaded on the first call, so a missing DLL surfaces as
    /// DllNotFoundException at that point and not when the class loads.
    /// </summary>
    private const string DLL = "ftd2xx.dll";

    public const uint FT_OK            = 0;
    /// <summary>
    /// The purge flags are bits. FT_PURGE_RX | FT_PURGE_TX (3) clears both directions in one
    /// FT_Purge call.
    /// </summary>
    public const uint FT_PURGE_RX      = (1u << 0);
    public const uint FT_PURGE_TX      = (1u << 1);

    /// <summary>Line settings for FT_SetDataCharacteristics and FT_SetFlowControl.</summary>
    public const byte   FT_BITS_8      = 8;
    public const byte   FT_STOP_BITS_1 = 0;
    public const byte   FT_PARITY_NONE = 0;
    public const ushort FT_FLOW_NONE   = 0x0000;

    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_CreateDeviceInfoList(out uint numDevices);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_SetVIDPID(uint vid, uint pid);
    /// <summary>
    /// serialNumber and description are buffers the caller allocates. The driver writes the text
    /// into them.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_GetDeviceInfoDetail(uint index, out uint flags, out uint type, out uint id, out uint locId, byte[] serialNumber, byte[] description, out IntPtr handle);
    /// <summary>
    /// deviceNumber is the enumeration index, the same number that WelvalixAutoAssigner stores as text
    /// in a slot's Address.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_Open(uint deviceNumber, out IntPtr handle);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_Close(IntPtr handle);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_ResetDevice(IntPtr handle);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_CyclePort(IntPtr handle);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_SetBaudRate(IntPtr handle, uint baudRate);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_SetDataCharacteristics(IntPtr handle, byte wordLength, byte stopBits, byte parity);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_SetFlowControl(IntPtr handle, ushort flowControl, byte xon, byte xoff);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_SetUSBParameters(IntPtr handle, uint inSize, uint outSize);
    /// <summary>
    /// D2XX timeouts are in milliseconds.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_SetTimeouts(IntPtr handle, uint readTimeout, uint writeTimeout);
    /// <summary>
    /// rxQueue reports how many received bytes are waiting to be read.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_GetStatus(IntPtr handle, out uint rxQueue, out uint txQueue, out uint eventStatus);
    /// <summary>
    /// bytesRead can come back smaller than bytesToRead when the read timeout expires, even though
    /// the call returns FT_OK.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_Read(IntPtr handle, byte[] buffer, uint bytesToRead, out uint bytesRead);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_Write(IntPtr handle, byte[] buffer, uint bytesToWrite, out uint bytesWritten);
    /// <summary>
    /// EEPROM access works on 16-bit words at word addresses.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_ReadEE(IntPtr handle, uint address, out ushort data);
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_WriteEE(IntPtr handle, uint address, ushort data);
    /// <summary>
    /// mask takes the FT_PURGE_* flags defined above.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall)] public static extern uint FT_Purge(IntPtr handle, uint mask);
}
