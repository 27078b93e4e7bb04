using System.Net;
using System.Net.Sockets;

namespace GcsX.Services;

/// <summary>
/// Stream view of a bound UdpClient for the MAVLink reader and writer. Reads hand out the bytes of
/// received datagrams in order; writes go to the peer last heard from, or to host:port until one is.
/// A receive timeout surfaces as TimeoutException, which the read loop treats as "no packet yet".
/// </summary>
public sealed class UdpClientStream : Stream
{
    private readonly UdpClient _client;
    private IPEndPoint _peer;
    private byte[] _datagram = Array.Empty<byte>();
    private int _offset;

    public UdpClientStream(UdpClient client, string host, int port)
    {
        _client = client;
        _peer = new IPEndPoint(IPAddress.TryParse(host, out var ip) ? ip : Dns.GetHostAddresses(host)[0], port);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_offset >= _datagram.Length)
        {
            IPEndPoint? from = null;
            try { _datagram = _client.Receive(ref from); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException("No UDP datagram within the receive timeout.", ex);
            }
            _offset = 0;
            lock (this) _peer = from!;
        }
        int n = Math.Min(count, _datagram.Length - _offset);
        Buffer.BlockCopy(_datagram, _offset, buffer, offset, n);
        _offset += n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        IPEndPoint peer;
        lock (this) peer = _peer;
        _client.Send(buffer.AsSpan(offset, count), peer);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _client.Dispose();
        base.Dispose(disposing);
    }
}
