/*
 * Accumulates raw read chunks in one growable byte array and hands them back as fixed 520-byte
 * packets. The leftover tail stays buffered, so a packet split across reads is rejoined on the
 * next Append.
 */
using WELVALIX.Instrument.Protocol;

namespace WELVALIX.Instrument.Driver;

/// <summary>
/// Reassembles 520-byte packets from an arbitrary-length FTDI read stream.
/// Appends raw chunks and yields only whole 520-byte packets to downstream
/// consumers.
/// </summary>
public sealed class WelvalixPacketBuffer
{
    private const int PacketSize = WelvalixProtocol.PacketSize;

    /// <summary>
    /// Starts with room for two packets; _count is the number of valid bytes at the front of _buf.
    /// </summary>
    private byte[] _buf = new byte[PacketSize * 2];
    private int _count;

    /// <summary>Append the first <paramref name="length"/> bytes of a raw chunk.</summary>
    public void Append(byte[] bytes, int length)
    {
        if (length <= 0)
            return;
        if (_count + length > _buf.Length)
        {
            // Grows to at least double the capacity, or to exactly the needed size when one chunk
            // is larger than that.
            int grown = Math.Max(_buf.Length * 2, _count + length);
            Array.Resize(ref _buf, grown);
        }
        Array.Copy(bytes, 0, _buf, _count, length);
        _count += length;
    }

    public void Clear()
        => _count = 0;

    /// <summary>Yield each complete 520-byte packet currently buffered,
    /// leaving any trailing partial packet in place for the next Append.</summary>
    public IEnumerable<byte[]> Drain()
    {
        // Lazy iterator: _count shrinks only as each packet is consumed. 1300 buffered bytes yield
        // two packets and leave 260, and stopping the enumeration early keeps the unconsumed
        // packets buffered.
        while (_count >= PacketSize)
        {
            var packet = new byte[PacketSize];
            Array.Copy(_buf, 0, packet, 0, PacketSize);
            int remaining = _count - PacketSize;
            if (remaining > 0)
                Array.Copy(_buf, PacketSize, _buf, 0, remaining);
            _count = remaining;
            yield return packet;
        }
    }
}
