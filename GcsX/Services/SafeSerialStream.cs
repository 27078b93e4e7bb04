/*
 * Wraps a SerialPort as a Stream whose reads come from a background pump thread instead of the
 * port itself. ReaderLoop copies each port read into a pooled array and queues it in a bounded
 * collection. Read drains the current chunk under a lock, takes the next chunk once it is used up,
 * and returns each used array to the pool. Write and Flush go straight to the port's base stream.
 * Close and Dispose set the stop flag, complete the queue and return every queued or partly read
 * array. The pump also completes the queue when the port closes, a read fails or the token is
 * cancelled.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace GcsX.Services
{
    public class SafeSerialStream : Stream
    {
        private readonly SerialPort _port;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Holds at most 2048 chunks. When it is full, the pump's TryAdd with an infinite timeout
        /// blocks until Read takes a chunk or the token is cancelled.
        /// </summary>
        private readonly BlockingCollection<RentBuffer> _rxChunks = new BlockingCollection<RentBuffer>(2048);
        private readonly Thread _readerThread;
        private volatile bool _stopped;
        private readonly object _chunkLock = new object();

        /// <summary>
        /// The chunk Read is consuming, and the index of its next unread byte. Both are guarded by
        /// _chunkLock.
        /// </summary>
        private RentBuffer _currentChunk;
        private int _currentChunkOffset;

        public SafeSerialStream(SerialPort port, CancellationToken cancellationToken)
        {
            _port = port ?? throw new ArgumentNullException(nameof(port));
            _cancellationToken = cancellationToken;
            _readerThread = new Thread(ReaderLoop) { IsBackground = true, Name = "SerialReadPump" };
            _readerThread.Start();
        }

        private void ReaderLoop()
        {
            // One 64 KiB scratch buffer is reused for every read. Each chunk is rented at the size
            // just read, and because a rented array can be longer, RentBuffer.Length records the
            // real byte count.
            byte[] readBuffer = new byte[65536];
            try
            {
                while (!_stopped && !_cancellationToken.IsCancellationRequested)
                {
                    System.IO.Stream? baseStream;
                    try { baseStream = _port?.IsOpen == true ? _port.BaseStream : null; }
                    catch { baseStream = null; }
                    if (baseStream == null)
                        break;

                    int read;
                    try
                    {
                        read = baseStream.Read(readBuffer, 0, readBuffer.Length);
                    }
                    catch (System.TimeoutException)
                    {
                        // A port read timeout only means no data yet. The loop re-checks the stop
                        // flag and the port, then reads again.
                        continue;
                    }
                    catch
                    {
                        break;
                    }
                    // A read of zero or fewer bytes ends the pump.
                    if (read <= 0)
                        break;

                    byte[] rented = ArrayPool<byte>.Shared.Rent(read);
                    Buffer.BlockCopy(readBuffer, 0, rented, 0, read);
                    try
                    {
                        var rb = new RentBuffer { Buffer = rented, Length = read };
                        // TryAdd throws if the token is cancelled during the wait or the queue was
                        // completed by Close. The catch below returns the rented array so it is
                        // not lost.
                        _rxChunks.TryAdd(rb, -1, _cancellationToken);
                    }
                    catch
                    {
                        ArrayPool<byte>.Shared.Return(rented);
                        break;
                    }
                }
            }
            catch { }
            finally
            {
                // Completing the queue here lets a waiting Read stop waiting once the queue is
                // empty, instead of blocking on a pump that has exited.
                try { _rxChunks.CompleteAdding(); } catch { }
            }
        }

        public override bool CanRead => _port != null && _port.IsOpen;
        public override bool CanSeek => false;
        public override bool CanWrite => _port != null && _port.IsOpen && _port.BaseStream != null && _port.BaseStream.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush()
        {
            try { if (_port != null && _port.IsOpen && _port.BaseStream != null) _port.BaseStream.Flush(); } catch { }
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_port == null || !_port.IsOpen)
                throw new ObjectDisposedException("Stream is closed");
            var baseStream = _port.BaseStream;
            if (baseStream == null)
                throw new ObjectDisposedException("Underlying serial stream is disposed");
            baseStream.Write(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
                return 0;

            while (true)
            {
                lock (_chunkLock)
                {
                    if (_currentChunk.Buffer != null && _currentChunkOffset < _currentChunk.Length)
                    {
                        // A call copies only from the current chunk, so it can return fewer than
                        // count bytes even when more chunks are queued. Example: a 10-byte chunk
                        // at offset 4 with count 100 copies 6 bytes, returns the array and returns
                        // 6.
                        int available = _currentChunk.Length - _currentChunkOffset;
                        int toCopy = Math.Min(count, available);
                        Array.Copy(_currentChunk.Buffer, _currentChunkOffset, buffer, offset, toCopy);
                        _currentChunkOffset += toCopy;
                        if (_currentChunkOffset >= _currentChunk.Length)
                        {
                            ArrayPool<byte>.Shared.Return(_currentChunk.Buffer);
                            _currentChunk = default;
                        }
                        return toCopy;
                    }

                    if (_stopped || _cancellationToken.IsCancellationRequested)
                    {
                        ReleaseCurrentChunkLocked();
                        throw new ObjectDisposedException("Stream is closed or cancelled");
                    }
                }

                RentBuffer chunk;
                try
                {
                    // After a second with no chunk, this throws TimeoutException instead of
                    // returning 0, because 0 from Read means end of stream.
                    if (!_rxChunks.TryTake(out chunk, 1000, _cancellationToken))
                        throw new TimeoutException();
                }
                catch (OperationCanceledException)
                {
                    throw new ObjectDisposedException("Stream cancelled");
                }
                catch (InvalidOperationException)
                {
                    throw new ObjectDisposedException("Stream completed");
                }

                lock (_chunkLock)
                {
                    // Close may have run while this call waited. The taken chunk is returned to
                    // the pool instead of being installed as the current chunk.
                    if (_stopped || _cancellationToken.IsCancellationRequested)
                    {
                        if (chunk.Buffer != null) ArrayPool<byte>.Shared.Return(chunk.Buffer);
                        ReleaseCurrentChunkLocked();
                        throw new ObjectDisposedException("Stream is closed or cancelled");
                    }
                    _currentChunk = chunk;
                    _currentChunkOffset = 0;
                }
            }
        }

        /// <summary>
        /// The caller must hold _chunkLock.
        /// </summary>
        private void ReleaseCurrentChunkLocked()
        {
            if (_currentChunk.Buffer != null)
                ArrayPool<byte>.Shared.Return(_currentChunk.Buffer);
            _currentChunk = default;
            _currentChunkOffset = 0;
        }

        private void ReleaseBuffers()
        {
            lock (_chunkLock)
            {
                ReleaseCurrentChunkLocked();
                // Holding the lock while draining keeps Read from installing a chunk halfway
                // through the cleanup.
                while (_rxChunks.TryTake(out var chunk))
                {
                    if (chunk.Buffer != null)
                        ArrayPool<byte>.Shared.Return(chunk.Buffer);
                }
            }
        }

        public override void Close()
        {
            _stopped = true;
            // Completing the queue first stops the pump from adding chunks that the drain below
            // would miss.
            try { _rxChunks.CompleteAdding(); } catch { }
            ReleaseBuffers();
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            _stopped = true;
            try { _rxChunks.CompleteAdding(); } catch { }
            ReleaseBuffers();
            base.Dispose(disposing);
        }
    }
}
