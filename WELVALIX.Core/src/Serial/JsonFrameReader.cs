/*
 * Splits a raw byte stream into JSON text messages framed by STX and ETX bytes. A partial frame is
 * kept across ProcessBytes calls, so a frame may arrive in many chunks.
 */
using System.IO.Ports;

namespace WELVALIX.Core.Serial;

public class SerialDataEventArgs : EventArgs
{
    public int BytesAvailable { get; init; }
}

public sealed class JsonFrameReader
{
    private const byte STX = 0x02;
    private const byte ETX = 0x03;

    private readonly byte[] _readBuf = new byte[8192];
    private readonly MemoryStream _frameBuf = new();
    private bool _inFrame;

    public event EventHandler<string>? MessageReceived;

    public void ProcessBytes(byte[] data, int offset, int count)
    {
        for (int i = offset; i < offset + count; i++)
        {
            byte b = data[i];
            // A new STX discards any unfinished frame. Bytes outside a frame and an ETX without a
            // frame are ignored, so 'A' STX '{' '}' ETX emits "{}".
            if (b == STX)
            {
                _frameBuf.SetLength(0);
                _inFrame = true;
            }
            else if (b == ETX && _inFrame)
            {
                _inFrame = false;
                // GetBuffer avoids a copy, and only the first Length bytes are decoded. The event
                // runs synchronously on the caller's thread.
                var json = System.Text.Encoding.UTF8.GetString(_frameBuf.GetBuffer(), 0, (int)_frameBuf.Length);
                MessageReceived?.Invoke(this, json);
            }
            else if (_inFrame)
            {
                _frameBuf.WriteByte(b);
                // A frame over 1,000,000 bytes is dropped, and bytes are then ignored until the
                // next STX.
                if (_frameBuf.Length > 1_000_000)
                {
                    _inFrame = false;
                    _frameBuf.SetLength(0);
                }
            }
        }
    }

    public void Reset()
    {
        _inFrame = false;
        _frameBuf.SetLength(0);
    }
}
