/*
 * Talks to a multimeter over TCP with SCPI text commands. Read reconfigures the meter only when
 * the mode differs from the last one, then sends READ? and parses one reply line into a number.
 * _currentMode is cleared on every connect and disconnect, so the first Read on a new link always
 * configures. Every Read blocks for at least 500 ms, and for 1 s when the mode changes.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace WELVALIX.Core.Serial;

public sealed class DmmClient : IDisposable
{
    private TcpClient? _client;
    private NetworkStream? _stream;
    private string _currentMode = "";

    public bool IsConnected => _client?.Connected ?? false;
    /// <summary>
    /// Holds the last parse result, which is null when a reading failed or overflowed.
    /// </summary>
    public double? LastReading { get; private set; }

    public bool Connect(string ip, int port = 5025, int timeoutMs = 5000)
    {
        try
        {
            // Drops any earlier connection first, so reconnecting does not leave the old socket
            // open.
            Disconnect();
            _client = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
            var ar = _client.BeginConnect(ip, port, null, null);
            // The wait handle limits the connect attempt to timeoutMs. The 2 s socket timeouts set
            // above limit later reads and writes.
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs) || !_client.Connected)
            {
                _client.Dispose();
                _client = null;
                return false;
            }
            _client.EndConnect(ar);
            _stream = _client.GetStream();
            _currentMode = "";
            return true;
        }
        catch
        {
            // Unresolvable hosts and refused connections end here and report false instead of
            // throwing.
            _client?.Dispose();
            _client = null;
            return false;
        }
    }

    public void Disconnect()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
        _currentMode = "";
    }

    public double? Read(string mode)
    {
        if (_stream == null) throw new InvalidOperationException("DMM not connected");

        // Configure range only when the mode changes
        if (mode != _currentMode)
        {
            // The mode is recorded after sending, so a failed write is configured again on the
            // next call. An unrecognised mode sends no configuration and is not retried.
            switch (mode)
            {
                case "1000V":  Send("CONFigure:VOLTage:DC\n"); Send("VOLTage:DC:RANGe 1000V\n"); break;
                case "100V":   Send("CONFigure:VOLTage:DC\n"); Send("VOLTage:DC:RANGe 100V\n"); break;
                case "10V":    Send("CONFigure:VOLTage:DC\n"); Send("VOLTage:DC:RANGe 10V\n"); break;
                case "1V":     Send("CONFigure:VOLTage:DC\n"); Send("VOLTage:DC:RANGe 1V\n"); break;
                case "100mV":  Send("CONFigure:VOLTage:DC\n"); Send("VOLTage:DC:RANGe 100mV\n"); break;
                case "3A":     Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 3A\n"); break;
                case "1A":     Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 1A\n"); break;
                case "100mA":  Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 100mA\n"); break;
                case "10mA":   Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 10mA\n"); break;
                case "1mA":    Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 1mA\n"); break;
                case "100uA":  Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 100uA\n"); break;
                case "10uA":   Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 10uA\n"); break;
                case "1uA":    Send("CONFigure:CURRent:DC\n"); Send("CURRent:DC:RANGe 1uA\n"); break;
                case "4W":     Send("CONF:FRES\n"); Send("FRES:NPLC 10\n"); break;
            }
            _currentMode = mode;
            // Gives the meter time to apply the new function and range before the first READ?.
            Thread.Sleep(500);
        }

        Send("READ?\n");
        Thread.Sleep(500);
        var response = Receive();
        // A timeout or socket error in Receive drops the connection and gives an empty string,
        // which parses to null. A write failure in Send still throws to the caller.
        LastReading = ParseScpiNumber(response);
        return LastReading;
    }

    private void Send(string command)
    {
        if (_stream == null) return;
        var buf = Encoding.ASCII.GetBytes(command);
        _stream.Write(buf, 0, buf.Length);
    }

    private string Receive()
    {
        if (_stream == null) return "";
        try
        {
            return ReadScpiLine(_stream);
        }
        catch
        {
            Disconnect();
            return "";
        }
    }

    internal static string ReadScpiLine(Stream stream)
    {
        var sb = new StringBuilder();
        var buf = new byte[256];
        int n;
        // Reads 256-byte chunks until a newline, and Trim drops a trailing carriage return. If the
        // stream closes first, whatever text arrived is returned.
        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                if (buf[i] == '\n')
                    return sb.ToString().Trim();
                sb.Append((char)buf[i]);
            }
        }
        return sb.ToString().Trim();
    }

    // SCPI overload sentinels: 9.9E+37 / NaN / Inf.
    internal const double ScpiOverload = 9.9e37;

    internal static double? ParseScpiNumber(string response)
    {
        if (string.IsNullOrWhiteSpace(response)) return null;
        if (!double.TryParse(response.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return null;
        if (double.IsNaN(v) || double.IsInfinity(v)) return null;
        // The 0.99 factor leaves margin below the overload value. "9.90000000E+37" and "-9.9E37"
        // both give null, while "+1.23456E-01" parses to 0.123456.
        if (Math.Abs(v) >= ScpiOverload * 0.99) return null;
        return v;
    }

    public void Dispose() => Disconnect();
}
