/*
 * Drives a relay fixture over TCP by writing ASCII register commands that end in a carriage
 * return. Each Switch method writes a whole relay pattern, so it replaces the previous routing
 * instead of adding to it, and it logs the choice to the console. Dispose opens all relays before
 * closing the socket.
 */
using System.Net.Sockets;
using System.Text;

namespace WELVALIX.Core.Serial;

public sealed class FixtureClient : IDisposable
{
    private TcpClient? _client;
    private NetworkStream? _stream;

    public bool IsConnected => _client?.Connected ?? false;

    public bool Connect(string ip, int port = 10002, int timeoutMs = 5000)
    {
        try
        {
            Disconnect();
            _client = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
            var ar = _client.BeginConnect(ip, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs) || !_client.Connected)
            {
                _client.Dispose();
                _client = null;
                return false;
            }
            _client.EndConnect(ar);
            _stream = _client.GetStream();
            return true;
        }
        catch
        {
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
    }

    public void SendCommand(string register, string value)
    {
        if (_stream == null) return;
        // Example: register "0A" with value "03" sends "#010A03\r". When not connected, the write
        // is silently skipped.
        var cmd = $"#01{register}{value}\r";
        var buf = Encoding.ASCII.GetBytes(cmd);
        _stream.Write(buf, 0, buf.Length);
    }

    /// <summary>
    /// Lower goes to register 0A and upper to 0B, each as two uppercase hex digits. SetRelays(0x10)
    /// writes "10" and then "00".
    /// </summary>
    public void SetRelays(byte lower, byte upper = 0)
    {
        SendCommand("0A", lower.ToString("X2"));
        SendCommand("0B", upper.ToString("X2"));
    }

    public void SwitchBgToVoltmeter()
    {
        SetRelays(0x01, 0x00);
        Console.WriteLine("[Fixture] BG → Voltmeter");
    }

    public void SwitchBgAndCeToVoltmeter()
    {
        SetRelays(0x03, 0x00);
        Console.WriteLine("[Fixture] BG+CE → Voltmeter");
    }

    public void SwitchBgToAmmeter()
    {
        SetRelays(0x04, 0x00);
        Console.WriteLine("[Fixture] BG → Ammeter");
    }

    /// <summary>
    /// Each Ic range uses one bit of the lower byte, from 0x10 to 0x80, so these methods close only
    /// one range relay at a time.
    /// </summary>
    public void SwitchIcRange1()
    {
        SetRelays(0x10, 0x00);
        Console.WriteLine("[Fixture] Ic Range 1 (27kΩ)");
    }

    public void SwitchIcRange2()
    {
        SetRelays(0x20, 0x00);
        Console.WriteLine("[Fixture] Ic Range 2 (2.7kΩ)");
    }

    public void SwitchIcRange3()
    {
        SetRelays(0x40, 0x00);
        Console.WriteLine("[Fixture] Ic Range 3 (270Ω)");
    }

    public void SwitchIcRange4()
    {
        SetRelays(0x80, 0x00);
        Console.WriteLine("[Fixture] Ic Range 4 (24Ω)");
    }

    public void DisconnectAll()
    {
        SetRelays(0x00, 0x00);
        Console.WriteLine("[Fixture] All relays disconnected");
    }

    public void Dispose()
    {
        // Relays are cleared while the stream is still open. Without a connection, the writes are
        // skipped and only the log line appears.
        DisconnectAll();
        Disconnect();
    }
}
