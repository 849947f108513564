// Serial/LAN clients. JsonFrameReader's STX/ETX framing (SystemSerialPort itself needs a
// hardware port), and FixtureClient / DmmClient talking to 127.0.0.1 listeners started here.
using System.Net;
using System.Net.Sockets;
using System.Text;
using WELVALIX.Core.Serial;

namespace WELVALIX.Tests.Core;

public sealed class ClientsTests
{
    /// <summary>
    /// Upper bound on each await against the loopback listeners, so a client that never connects or
    /// never closes fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>'&lt;' stands for STX, '&gt;' for ETX and '|' splits the input into separate reads.</summary>
    [Theory]
    [InlineData("""<{"a":1}>""", """{"a":1}""")]
    [InlineData("""noise<{"a"|:1}>|<{}>""", """{"a":1}|{}""")]
    [InlineData("<{bad|<{}>", "{}")]
    [InlineData("><{}>>junk", "{}")]
    [InlineData("<{unfinished", "")]
    public void FrameReaderEmitsOneMessagePerStxEtxFrame(string input, string expected)
    {
        // Each case pins one framing rule. Bytes before STX are ignored, and a frame split across
        // reads is joined. A new STX throws away an unfinished frame, so "<{bad" then "<{}>"
        // yields only "{}". An ETX with no open frame and trailing junk are both ignored, and a
        // frame that is never closed emits nothing.
        var reader = new JsonFrameReader();
        var frames = new List<string>();
        reader.MessageReceived += (_, json) => frames.Add(json);

        foreach (var chunk in input.Split('|'))
        {
            var bytes = Encoding.UTF8.GetBytes(chunk.Replace('<', '\x02').Replace('>', '\x03'));
            // Each chunk is padded with 0xFF on both sides, and ProcessBytes is given offset 1 and
            // the chunk length. This checks that it reads only that slice; a reader that ignored
            // offset or count would pick up the 0xFF bytes.
            reader.ProcessBytes([0xFF, .. bytes, 0xFF], 1, bytes.Length);
        }

        // Frames are joined with '|', so the case with no complete frame compares against an empty
        // string.
        Assert.Equal(expected, string.Join("|", frames));
    }

    [Fact]
    public void FrameReaderDropsAnOversizedFrame()
    {
        var reader = new JsonFrameReader();
        var frames = new List<string>();
        reader.MessageReceived += (_, json) => frames.Add(json);

        // A frame carrying 1,000,001 payload bytes is dropped and not raised.
        reader.ProcessBytes([0x02, .. new byte[1_000_001], 0x03], 0, 1_000_003);
        // This small frame coming through shows the reader has recovered after dropping the
        // oversized one.
        reader.ProcessBytes([0x02, (byte)'{', (byte)'}', 0x03], 0, 4);

        Assert.Equal(["{}"], frames);
    }

    [Fact]
    public async Task FixtureClientWritesRelayRegistersAndOpensThemOnDispose()
    {
        // Port 0 lets the OS pick a free port; Port reads back the one it chose.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // Accept is started before Connect so the connection is not missed, and is awaited
            // only after the fixture is disposed.
            var accept = listener.AcceptTcpClientAsync();
            // The using block has to end before the server reads, because ReadToEndAsync returns
            // only once dispose closes the connection.
            using (var fixture = new FixtureClient())
            {
                Assert.True(fixture.Connect("127.0.0.1", Port(listener)));
                fixture.SwitchIcRange3();
                fixture.SetRelays(0x05, 0xA0);
            }

            using var server = await accept.WaitAsync(Wait);
            var sent = await new StreamReader(server.GetStream(), Encoding.ASCII).ReadToEndAsync().WaitAsync(Wait);
            // Six CR-terminated commands in order: two from SwitchIcRange3, then the A and B
            // registers carrying 05 and A0 from SetRelays, then both registers written as 00 by
            // Dispose.
            Assert.Equal("#010A40\r#010B00\r#010A05\r#010BA0\r#010A00\r#010B00\r", sent);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task DmmClientConfiguresOnModeChangeAndParsesReadings()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var commands = new List<string>();
            var server = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                // The fake meter answers only READ? lines: first with a plain reading, then with a
                // reply the client is expected to turn into null.
                var replies = new Queue<string>(["+1.23456E-01\r\n", "9.90000000E+37\r\n"]);
                var reader = new StreamReader(stream, Encoding.ASCII);
                // ReadLineAsync returns null once the client closes the socket, which ends the
                // loop and lets the server task finish.
                while (await reader.ReadLineAsync() is { } line)
                {
                    commands.Add(line);
                    if (line == "READ?" && replies.TryDequeue(out var reply))
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
                }
            });

            using (var dmm = new DmmClient())
            {
                Assert.True(dmm.Connect("127.0.0.1", Port(listener)));
                // The first read sends the configure and range commands before READ?, and parses
                // "+1.23456E-01" as 0.123456.
                Assert.Equal(0.123456, dmm.Read("10V"));
                // A second read at the same range sends only READ?, as the command list below
                // shows; its reply yields null.
                Assert.Null(dmm.Read("10V"));
            }

            // commands is filled by the server task, so it is checked only after that task has
            // completed.
            await server.WaitAsync(Wait);
            Assert.Equal(["CONFigure:VOLTage:DC", "VOLTage:DC:RANGe 10V", "READ?", "READ?"], commands);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task DmmClientDropsTheLinkWhenAReadingTimesOut()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var accept = listener.AcceptTcpClientAsync();
            using var dmm = new DmmClient();
            Assert.True(dmm.Connect("127.0.0.1", Port(listener)));
            using var server = await accept.WaitAsync(Wait);

            // No reply within the receive timeout: a late one would pass for the next reading.
            Assert.Null(dmm.Read("10V"));
            Assert.False(dmm.IsConnected);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void ClientsReportAClosedPortAsNotConnected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Taking the port from a listener that is then stopped gives a port with nothing listening
        // on it.
        int port = Port(listener);
        listener.Stop();
        using var fixture = new FixtureClient();
        using var dmm = new DmmClient();

        // Connect with a 2000 timeout reports false instead of throwing.
        Assert.False(fixture.Connect("127.0.0.1", port, 2000));
        Assert.False(dmm.Connect("127.0.0.1", port, 2000));

        Assert.False(fixture.IsConnected || dmm.IsConnected);
        // With no link, a fixture command is expected to return quietly, while a DMM read throws
        // InvalidOperationException.
        fixture.SwitchBgToVoltmeter();
        Assert.Throws<InvalidOperationException>(() => dmm.Read("10V"));
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;
}
