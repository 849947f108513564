/*
 * Abstracts a serial port's byte-level work, opening and closing, reading and writing bytes or
 * text, checking and discarding buffered data, and a DataReceived event, so codec code runs on any
 * implementation.
 */
namespace WELVALIX.Core.Serial;

/// <summary>
/// Seam over a serial port. Abstracts the byte-level operations so the same
/// codec runs against real hardware or an injected fake (test).
/// </summary>
public interface ISerialPort : IDisposable
{
    bool IsOpen { get; }
    string PortName { get; }
    int BaudRate { get; }

    void Open();
    void Close();

    int Read(byte[] buffer, int offset, int count);
    void Write(byte[] buffer, int offset, int count);
    void Write(string text);

    int BytesToRead { get; }
    void DiscardInBuffer();
    void DiscardOutBuffer();

    event EventHandler<SerialDataEventArgs> DataReceived;
}
