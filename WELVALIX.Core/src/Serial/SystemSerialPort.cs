/*
 * Adapts System.IO.Ports.SerialPort to ISerialPort. Most members forward directly, and the port's
 * DataReceived event is raised again with a snapshot of BytesToRead.
 */
using System.IO.Ports;

namespace WELVALIX.Core.Serial;

public sealed class SystemSerialPort : ISerialPort
{
    private readonly SerialPort _port;

    public SystemSerialPort(string portName, int baudRate, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
    {
        // Read and Write throw TimeoutException after 1 s without progress.
        _port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
        {
            ReadTimeout = 1000,
            WriteTimeout = 1000,
            ReadBufferSize = 250000,
            WriteBufferSize = 250000,
        };
        _port.DataReceived += OnDataReceived;
    }

    public bool IsOpen => _port.IsOpen;
    public string PortName => _port.PortName;
    public int BaudRate => _port.BaudRate;
    public int BytesToRead => _port.BytesToRead;

    public void Open() => _port.Open();
    public void Close() => _port.Close();
    public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);
    public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);
    public void Write(string text) => _port.Write(text);
    public void DiscardInBuffer() => _port.DiscardInBuffer();
    public void DiscardOutBuffer() => _port.DiscardOutBuffer();

    public event EventHandler<SerialDataEventArgs>? DataReceived;

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // SerialPort raises DataReceived on a secondary thread, so handlers run off the UI thread.
        // The byte count can be stale by the time it is used.
        DataReceived?.Invoke(this, new SerialDataEventArgs { BytesAvailable = _port.BytesToRead });
    }

    public void Dispose()
    {
        // Unhooking first stops events from reaching subscribers during teardown. Close runs only
        // when the port is open.
        _port.DataReceived -= OnDataReceived;
        if (_port.IsOpen)
            _port.Close();
        _port.Dispose();
    }

    /// <summary>
    /// Returns the port names the system reports without opening any port.
    /// </summary>
    public static string[] GetPortNames() => SerialPort.GetPortNames();
}
