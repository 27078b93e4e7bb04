/*
 * Manages the MAVLink link's lifetime and the low-level FTP plumbing for MavLinkService.
 * ConnectUdp first runs Disconnect, then binds a UDP socket, wraps it in a stream and calls
 * StartThreads. StartThreads gives the read thread and the heartbeat loop one shared
 * CancellationTokenSource. ReadLoop parses frames and fans each one out, and Disconnect cancels
 * that source, closes every transport, joins the read thread and resets per-session state. The
 * rest covers rate-limited and opt-in verbose logging, burst-read bookkeeping (buffer growth,
 * completion, next gap) and builders that pack FILE_TRANSFER_PROTOCOL frames into shared buffers
 * and write them under the write lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GcsX.Models;
using GcsX.Services;

namespace GcsX.Services
{
    public partial class MavLinkService
    {
        // mDNS host names only resolve when an mDNS resolver is running
        // (avahi-daemon / Bonjour), and the OS lookup can otherwise block for
        // its own long timeout. Bounding the wait keeps one unreachable peer
        // from turning into a long stall.
        private static IPAddress[] ResolveWithTimeout(string host)
        {
            Task<IPAddress[]> dns = System.Net.Dns.GetHostAddressesAsync(host);
            // Only a timeout yields the empty array; a lookup that faults within the two seconds
            // makes Wait throw, so the caller sees that error instead.
            return dns.Wait(TimeSpan.FromSeconds(2)) ? dns.Result : Array.Empty<IPAddress>();
        }

        // The actual IP we reached the peer on, read from the live socket.
        // Null if the socket is gone.
        private IPAddress? ResolveRemoteAddress()
        {
            // RemoteEndPoint throws once the socket is disposed; the catch turns that, like a null
            // client, into a null result.
            try { return (_tcpClient?.Client.RemoteEndPoint as IPEndPoint)?.Address; }
            catch { return null; }
        }

        /// <summary>
        /// Binds a local IPv4 UDP socket on port on all interfaces rather than connecting to host;
        /// host and port go to UdpClientStream, which the read thread and writers then share.
        /// </summary>
        public void ConnectUdp(string host, int port = 14550)
        {
            // Running the full teardown first frees the previous transport and its port before the
            // new bind; intentional: true marks the drop of a live link as deliberate.
            Disconnect(releasePortFully: false, intentional: true);

            _udpClient = new UdpClient(AddressFamily.InterNetwork);

            try
            {
                _udpClient.ExclusiveAddressUse = false;
                // Large socket buffers (2 MiB receive, 1 MiB send) give bursts of incoming frames
                // room to queue between reads.
                _udpClient.Client.ReceiveBufferSize = 2 * 1024 * 1024;
                _udpClient.Client.SendBufferSize = 1 * 1024 * 1024;
                // ReuseAddress together with ExclusiveAddressUse = false lets the bind succeed
                // while another socket on the machine also holds the port.
                _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            catch (Exception ex)
            {
                MavLinkService.VerboseLogHandler message;
                bool enabled;
                // The handler reports through enabled whether verbose logging is on; the Append
                // calls run only then, and LogFtpDebug writes the text only in that case.
                message = new MavLinkService.VerboseLogHandler(59, 2, out enabled);
                if(enabled) {
                    message.AppendLiteral("[ConnectUdp] Failed to bind local port ");
                    message.AppendFormatted<int>(port);
                    message.AppendLiteral(" with ReuseAddress: ");
                    message.AppendFormatted(ex.Message);
                }
                LogFtpDebug(ref message);
                // A socket whose bind failed is discarded, and a fresh one configured the same way
                // gets a second attempt.
                try { _udpClient.Dispose(); } catch { }
                _udpClient = new UdpClient(AddressFamily.InterNetwork);
                try
                {
                    _udpClient.ExclusiveAddressUse = false;
                    _udpClient.Client.ReceiveBufferSize = 2 * 1024 * 1024;
                    _udpClient.Client.SendBufferSize = 1 * 1024 * 1024;
                    _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                }
                catch (Exception ex2)
                {
                    MavLinkService.VerboseLogHandler message2;
                    bool enabled2;
                    message2 = new MavLinkService.VerboseLogHandler(35, 1, out enabled2);
                    if(enabled2) {
                        message2.AppendLiteral("[ConnectUdp] Fallback bind failed: ");
                        message2.AppendFormatted(ex2.Message);
                    }
                    LogFtpDebug(ref message2);
                    // Let it throw so that the caller knows the bind failed.
                    _udpClient.Dispose();
                    // This constructor binds at once without the reuse options. If the port is
                    // really taken, it throws out of ConnectUdp before any thread starts or
                    // IsConnected is set.
                    _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                }
            }
            // A failure here is only logged, and the connection goes on without the option.
            try
            {
                // SIO_UDP_CONNRESET: keep ICMP port-unreachable from surfacing as receive errors.
                _udpClient.Client.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null);
            }
            catch (Exception ex3)
            {
                MavLinkService.VerboseLogHandler message3;
                bool enabled3;
                message3 = new MavLinkService.VerboseLogHandler(50, 1, out enabled3);
                if(enabled3) {
                    message3.AppendLiteral("[ConnectUdp] IOControl(SIO_UDP_CONNRESET) failed: ");
                    message3.AppendFormatted(ex3.Message);
                }
                LogFtpDebug(ref message3);
            }
            try
            {
                // ReadLoop depends on this timeout to wake from an idle read and re-check
                // cancellation; a failure to set it is ignored.
                _udpClient.Client.ReceiveTimeout = 1000;
            }
            catch { }

            // The stream must exist before StartThreads, because ReadLoop exits at once when
            // _stream is null. IsConnected turns true only after the read thread and heartbeat
            // loop are started.
            _stream = new UdpClientStream(_udpClient, host, port);
            StartThreads();
            IsConnected = true;
        }

        /// <summary>
        /// Tears down whichever transport is open and resets per-session state so the next connect
        /// starts clean. Each step has its own try, so one failing close does not stop the rest.
        /// ConnectUdp calls it before binding, and ReadLoop calls it through Task.Run when a read
        /// fails.
        /// </summary>
        public void Disconnect(bool releasePortFully = false, bool intentional = false)
        {
            LogDebug("[Disconnect] Start");
            // Only a disconnect of a live connection counts as an intentional drop.
            if (intentional && _isConnected) _lastDisconnectIntentional = true;
            // A Disconnect racing an in-flight reboot send would otherwise close the
            // stream underneath its Write. Drain briefly (bounded) before the teardown.
            var pending = _rebootSendTask;
            if (pending is { IsCompleted: false })
                try { pending.Wait(RebootSendDrainMs); } catch { }
            // The field is cleared even when the drain timed out; the send is not waited on any
            // further.
            _rebootSendTask = null;
            // Cancelling first signals the read thread and heartbeat loop, which share this
            // source, before their stream is closed. ReadLoop treats an ObjectDisposedException
            // from the disposed source as a stop too.
            try { LogDebug("[Disconnect] Cancelling CTS"); _cts?.Cancel(); LogDebug("[Disconnect] Disposing CTS"); _cts?.Dispose(); }
            catch (Exception ex) { LogDebug("[Disconnect] CTS error: " + ex.Message); }
            _cts = null;
            IsConnected = false;
            _hasDetectedFC = false;
            _streamsRequested = false;
            // Clearing these per-session flags makes the next link start with FTP capability
            // unknown, and _ftpSupported goes back to true.
            _ftpCapabilityKnown = false;
            _ftpSupported = true;
            _ftpParamProbeUnsupported = false;
            _ftpFallbackAnnouncer.Reset();
            _ftpInitFailed = false;
            // A fresh stream starts counting from zero — without this the first
            // heartbeat of a new session would be misread as another reboot.
            ResetRebootDetection();
            try { Tlog.Stop(); } catch (Exception ex) { LogDebug("[Disconnect] Tlog stop error: " + ex.Message); }
            LogDebug("[Disconnect] Closing stream");
            try { _stream?.Close(); } catch (Exception ex) { LogDebug("[Disconnect] Stream close error: " + ex.Message); }
            _stream = null;

            LogDebug("[Disconnect] Closing SerialPort");
            if (_serialPort != null)
            {
                try
                {
                    // Explicitly drop the control signals before closing the port.
                    _serialPort.DtrEnable = false;
                    _serialPort.RtsEnable = false;
                    // Discarding both buffers drops any unsent or unread bytes from this session
                    // before Close.
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                }
                catch (Exception ex) { LogDebug("[Disconnect] SerialPort signal clear error: " + ex.Message); }
                try { _serialPort.Close(); } catch (Exception ex) { LogDebug("[Disconnect] SerialPort close error: " + ex.Message); }
                try { _serialPort.Dispose(); } catch (Exception ex) { LogDebug("[Disconnect] SerialPort dispose error: " + ex.Message); }
                _serialPort = null;
            }
            LogDebug("[Disconnect] Closing TcpClient");
            try { _tcpClient?.Close(); } catch (Exception ex) { LogDebug("[Disconnect] TcpClient close error: " + ex.Message); }
            try { _tcpClient?.Dispose(); } catch (Exception ex) { LogDebug("[Disconnect] TcpClient dispose error: " + ex.Message); }
            _tcpClient = null;
            LogDebug("[Disconnect] Closing UdpClient");
            // Close() the client before Dispose so the socket is actually released
            // and the next connect can bind the port again.
            try { _udpClient?.Close(); } catch (Exception ex) { LogDebug("[Disconnect] UdpClient close error: " + ex.Message); }
            try { _udpClient?.Dispose(); } catch (Exception ex) { LogDebug("[Disconnect] UdpClient dispose error: " + ex.Message); }
            _udpClient = null;

            LogDebug("[Disconnect] Joining read thread");
            // Joining is skipped on the read thread itself, which could never finish waiting on
            // itself. It comes after every transport is closed and waits at most one second.
            if (_readThread != null && Thread.CurrentThread != _readThread)
            {
                LogDebug("[Disconnect] Thread Join start");
                _readThread.Join(1000);
                LogDebug("[Disconnect] Thread Join end");
            }
            _readThread = null;

            if (releasePortFully)
            {
                // Give GC a chance to finalize objects holding native port handles
                // (e.g. SerialPort/SafeFileHandle) so the next Open attempt doesn't
                // see AccessDenied/handle-in-use, especially on Windows.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            _vehicleType = 0;
            lock (_telemetryLock)
            {
                // Telemetry is swapped for a fresh object under its lock, so readers that take the
                // lock see either the old snapshot or the new one.
                _telemetry = new TelemetryData();
            }

            lock (_ftpLock)
            {
                // Cancelling the pending FTP completions ends any awaiting request with a
                // cancellation instead of leaving it waiting for a reply that cannot arrive on
                // this link.
                _ftpResponseTcs?.TrySetCanceled();
                _ftpResponseTcs = null;
                _ftpBurstTcs?.TrySetCanceled();
                _ftpBurstTcs = null;
                // Drop the buffer along with the TCS so a reconnect does not hand the
                // next burst the previous session's leftover bytes.
                _ftpBurstBuffer = null;
            }
            LogDebug("[Disconnect] End");
        }

        /// <summary>
        /// Starts the read thread and the heartbeat loop on one shared CancellationTokenSource, and
        /// _stream must already be set. Disconnect nulls the source, so a connect that went through
        /// Disconnect always gets a new one.
        /// </summary>
        private void StartThreads()
        {
            if (_cts == null)
                _cts = new CancellationTokenSource();
            // The last-heartbeat clock starts at now rather than at a stale value from the old
            // session; MinValue marks the other-vehicle heartbeat as never seen.
            _lastHeartbeatTime = DateTime.UtcNow;
            _lastOtherVehicleHeartbeatTime = DateTime.MinValue;
            // Acks from a previous connection must not be matched against this one.
            _ackLedger.Reset();

            // A background thread suits the blocking reads and does not keep the process alive on
            // exit.
            _readThread = new Thread(ReadLoop)
            {
                IsBackground = true
            };
            _readThread.Start();

            // The heartbeat loop is fire-and-forget and reads _cts when it starts; it ends when
            // Disconnect cancels that token.
            Task.Run(() => SendHeartbeatLoopAsync(_cts!.Token));
        }

        // Returns false when there is no stream or the write fails.
        private bool TryWritePacket(byte[] packet, string context)
        {
            // The local copy means a Disconnect that nulls _stream after the check cannot cause a
            // null reference; a closed stream throws instead and lands in the catch.
            Stream? stream = _stream;
            if (stream == null) return false;
            try
            {
                // _writeLock serializes writers so that frames from different threads do not
                // interleave; the FTP senders in this file take the same lock.
                lock (_writeLock)
                {
                    stream.Write(packet, 0, packet.Length);
                    stream.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                MavLinkService.VerboseLogHandler message;
                bool enabled;
                message = new MavLinkService.VerboseLogHandler(17, 2, out enabled);
                if(enabled) {
                    message.AppendLiteral("[");
                    message.AppendFormatted<string>(context);
                    message.AppendLiteral("] Write failed: ");
                    message.AppendFormatted(ex.Message);
                }
                LogFtpDebug(ref message);
                return false;
            }
        }

        /// <summary>
        /// Runs on the read thread. It parses frames from the stream captured at start and passes
        /// each to the telemetry log, the ack router, PacketReceived subscribers and HandlePacket,
        /// in that order. It stops on cancellation, on a disposed source or stream, or on any other
        /// read error, which also starts an unintentional disconnect.
        /// </summary>
        private void ReadLoop()
        {
            LogDebug("[ReadLoop] Thread started");
            if (_stream == null)
            {
                LogDebug("[ReadLoop] Stream is null, exiting");
                return;
            }
            // The stream is captured once, because a reconnect builds a new stream and a new read
            // thread rather than swapping this one.
            Stream stream = _stream;
            MAVLink.MavlinkParse parser = new MAVLink.MavlinkParse();

            while (true)
            {
                // _cts is re-read on every pass because Disconnect cancels, disposes and nulls it
                // from another thread; a null or disposed source ends the loop just like a
                // cancelled one.
                CancellationTokenSource? cts = _cts;
                if (cts == null)
                {
                    LogDebug("[ReadLoop] CTS is null, loop breaking");
                    break;
                }

                bool isCancellationRequested;
                try
                {
                    isCancellationRequested = cts.Token.IsCancellationRequested;
                }
                catch (ObjectDisposedException)
                {
                    LogDebug("[ReadLoop] CTS ObjectDisposedException, loop breaking");
                    break;
                }

                if (isCancellationRequested)
                {
                    LogDebug("[ReadLoop] Cancellation requested, loop breaking");
                    break;
                }
                bool hadPacket = false;
                try
                {
                    var packet = parser.ReadPacket(stream);
                    if (packet != null)
                    {
                        if (Tlog.IsRecording && packet.buffer != null)
                        {
                            Tlog.Write(packet.buffer, packet.Length);
                        }

                        // Ack routing, subscribers and HandlePacket all run on this thread in this
                        // order, so a slow handler delays every later frame.
                        RouteCommandAck(packet);

                        // A subscriber exception is caught and rate-limited, so one faulty handler
                        // neither ends the loop nor floods the log, and HandlePacket still runs.
                        try { PacketReceived?.Invoke(packet); }
                        catch (Exception cbEx) { LogSubscriberThrow(cbEx); }

                        HandlePacket(packet);
                        hadPacket = true;
                    }
                }
                catch (TimeoutException)
                {
                    // No data within ReceiveTimeout; loop back to the cancellation check.
                }
                catch (ObjectDisposedException)
                {
                    // Disposal comes from Disconnect closing the transport, so the loop just exits
                    // without starting another disconnect.
                    LogDebug("[ReadLoop] Stream/Socket ObjectDisposedException, loop breaking");
                    break;
                }
                catch (Exception ex)
                {
                    LogDebug("[ReadLoop] General read exception: " + ex.Message);
                    // Never tear down synchronously from the read thread: Disconnect joins
                    // this thread and closes the stream it reads. Only a connection that
                    // has not already been cancelled is dropped.
                    var runningCts = _cts;
                    bool shouldDisconnect = false;
                    if (runningCts != null)
                    {
                        try
                        {
                            shouldDisconnect = !runningCts.Token.IsCancellationRequested;
                        }
                        catch (ObjectDisposedException)
                        {
                            shouldDisconnect = false;
                        }
                    }

                    if (shouldDisconnect)
                    {
                        // Running Disconnect on the thread pool lets this thread return, and
                        // Disconnect's bounded join then finds it finishing. intentional: false
                        // leaves the drop counted as unexpected.
                        Task.Run(() => Disconnect(releasePortFully: false, intentional: false));
                    }
                    break;
                }

                // Yielding only after an empty read gives other threads a turn without slowing a
                // run of back-to-back frames.
                if (!hadPacket) Thread.Yield();
            }

            LogDebug("[ReadLoop] Thread ended");
            // Suppressed subscriber errors that no later log line reported are counted here once.
            // The counter is zeroed so the next session's read thread starts from nothing.
            var suppressedAtExit = Interlocked.Exchange(ref _subscriberThrowSuppressed, 0);
            if (suppressedAtExit > 0)
                LogDebug($"[ReadLoop] PacketReceived subscriber threw {suppressedAtExit} further time(s) (details suppressed)");
        }

        /// <summary>
        /// Logs at most one subscriber exception per five seconds and counts the rest. For example,
        /// throws at 0 s, 1 s and 3 s log the first and count two. A throw at 6 s is then logged
        /// with "(+2 suppressed since the last one)", and the count goes back to zero.
        /// </summary>
        private void LogSubscriberThrow(Exception ex)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastSubscriberThrowLogged).TotalSeconds < 5)
            {
                Interlocked.Increment(ref _subscriberThrowSuppressed);
                return;
            }
            _lastSubscriberThrowLogged = now;
            var suppressed = Interlocked.Exchange(ref _subscriberThrowSuppressed, 0);
            var note = suppressed > 0 ? $" (+{suppressed} suppressed since the last one)" : string.Empty;
            LogDebug($"[ReadLoop] PacketReceived subscriber threw{note}: {ex}");
        }

        // Gates the high-volume per-frame FTP output; the core connection log
        // is written regardless.
        public static bool VerboseLoggingEnabled
        {
            // Volatile access lets any thread flip the flag and have the read thread and FTP
            // senders see it without a lock.
            get => Volatile.Read(ref _verboseLogging);
            set => Volatile.Write(ref _verboseLogging, value);
        }

        // Opt-in via the GCSX_VERBOSE_LOG environment variable (set to "1") or a
        // verbose_log marker file in the settings folder, so a support run can capture
        // the full per-frame FTP trail without taxing every normal session's file I/O.
        private static bool ReadVerboseLoggingDefault()
        {
            try
            {
                // Only the exact string "1" enables it, since the ordinal comparison rejects
                // values like "true". For the marker file, only its existence is checked, and any
                // exception yields false.
                return string.Equals(Environment.GetEnvironmentVariable("GCSX_VERBOSE_LOG"), "1", StringComparison.Ordinal)
                    || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GcsX", "settings", "verbose_log"));
            }
            catch
            {
                return false;
            }
        }

        private void LogFtpDebug(ref VerboseLogHandler message)
        {
            if(message.IsEnabled) {
                // ToStringAndClear runs only when enabled, so a disabled message is never turned
                // into a string.
                _verboseSink.Write(message.ToStringAndClear());
            }
        }

        // String overload for messages that are already formatted.
        private void LogFtpDebug(string message)
        {
            if (VerboseLoggingEnabled)
            {
                _verboseSink.Write(message);
            }
        }

        /// <summary>
        /// Data starts at FtpDataOffset, so size bytes are only readable when FtpDataOffset + size
        /// is at most payload.Length. A null payload counts as out of range, and a byte size cannot
        /// overflow the sum.
        /// </summary>
        private static bool IsFtpDataSizeInRange(byte size, byte[] payload)
            => payload != null && FtpDataOffset + size <= (uint)payload.Length;

        // Returns whether the buffer can now hold `required` bytes. A peer reporting
        // a bogus size or end is refused past _ftpBurstMaxSize instead of throwing.
        private bool EnsureBurstCapacity(uint required)
        {
            // A null buffer means no burst is active, so there is nothing to grow.
            if (_ftpBurstBuffer == null)
                return false;
            if (required <= (uint)_ftpBurstBuffer.Length)
                return true;
            if (required > _ftpBurstMaxSize)
            {
                MavLinkService.VerboseLogHandler message;
                bool enabled;
                message = new MavLinkService.VerboseLogHandler(69, 2, out enabled);
                if(enabled) {
                    message.AppendLiteral("[EnsureBurstCapacity] Refusing to grow burst buffer to ");
                    message.AppendFormatted<uint>(required);
                    message.AppendLiteral(" bytes (cap ");
                    message.AppendFormatted<uint>(_ftpBurstMaxSize);
                    message.AppendLiteral(").");
                }
                LogFtpDebug(ref message);
                return false;
            }
            // Grow by at least 4 KiB so a peer announcing its end piecemeal does not
            // force a reallocation per arriving block.
            uint grown = Math.Min(_ftpBurstMaxSize, Math.Max(required, (uint)(_ftpBurstBuffer.Length + 4096)));
            LogDebug($"[FTP-PARAM] 버퍼 확장: {_ftpBurstBuffer.Length} → {grown} (보고 크기가 실제보다 작음)");
            Array.Resize(ref _ftpBurstBuffer, (int)grown);
            // Because required is at most _ftpBurstMaxSize here and grown is at least required,
            // this returns true after the resize.
            return required <= (uint)_ftpBurstBuffer.Length;
        }

        private bool BurstIsComplete()
        {
            if (_ftpBurstBuffer == null)
                return false;
            uint target = BurstEndTarget();
            // A burst is complete only when an end is known (target above zero) and the received
            // ranges cover every byte from offset 0 up to it with no gap; bytes received past a
            // hole do not count.
            return target > 0 && _ftpBurstRanges.ContiguousLength >= target;
        }

        // The end learned from an end-of-file reply wins over the reported size.
        private uint BurstEndTarget()
            => _ftpBurstKnownEnd == uint.MaxValue ? _ftpBurstReportedEnd : _ftpBurstKnownEnd;

        private uint NextMissingBurstOffset()
        {
            if (_ftpBurstBuffer == null)
                return uint.MaxValue;
            // Asks the range tracker for the first gap from offset 0 up to the current end target;
            // uint.MaxValue signals that no burst is active.
            return _ftpBurstRanges.FirstGapFrom(0, BurstEndTarget());
        }

        /// <summary>
        /// Logs why the FTP parameter download is being abandoned, with the elapsed time, and tells
        /// the user unless the fetch was cancelled. It always returns null, so a caller can return
        /// its result directly to signal that PARAM_REQUEST_LIST must be used.
        /// </summary>
        private Dictionary<string, float>? FtpParamFallback(string reason, Stopwatch watch, FtpFallbackReason userReason, CancellationToken cancellationToken)
        {
            LogDebug($"[FTP-PARAM] 폴백 → PARAM_REQUEST_LIST: {reason} ({watch.ElapsedMilliseconds} ms)");
            MavLinkService.VerboseLogHandler message;
            bool enabled;
            message = new MavLinkService.VerboseLogHandler(65, 1, out enabled);
            if(enabled) {
                message.AppendLiteral("[FetchParametersViaFtpAsync] Falling back to PARAM_REQUEST_LIST: ");
                message.AppendFormatted(reason);
            }
            LogFtpDebug(ref message);
            // A cancelled fetch is not announced to the user.
            if (!cancellationToken.IsCancellationRequested)
                AnnounceFtpFallback(userReason);
            return null;
        }

        private void AnnounceFtpFallback(FtpFallbackReason userReason)
        {
            // The announcer decides whether this reason is still to be shown and supplies the
            // text. Disconnect resets it, so each new session starts over.
            if (!_ftpFallbackAnnouncer.TryTake(userReason, out var text))
                return;
            LogDebug($"[FTP-PARAM] 사용자 알림({userReason}): {text}");
            try
            {
                // Raised with WARNING severity; a throwing subscriber is only logged and does not
                // reach the FTP fetch.
                FtpParamFallbackAnnounced?.Invoke(text, (byte)MAVLink.MAV_SEVERITY.WARNING);
            }
            catch (Exception ex)
            {
                MavLinkService.VerboseLogHandler message;
                bool enabled;
                message = new MavLinkService.VerboseLogHandler(40, 1, out enabled);
                if(enabled) {
                    message.AppendLiteral("[AnnounceFtpFallback] Subscriber threw: ");
                    message.AppendFormatted(ex.Message);
                }
                LogFtpDebug(ref message);
            }
        }

        /// <summary>
        /// Builds a BURST_READ_FILE request for the open session starting at nextOffset and sends
        /// it without waiting for a reply. Any error, including a write to a closed stream, is only
        /// logged.
        /// </summary>
        private void SendNextBurstRequest(uint nextOffset)
        {
            try
            {
                ushort seq;
                lock (_ftpLock)
                {
                    // The current FTP sequence number is read under _ftpLock but not advanced
                    // here.
                    seq = _ftpSeqNumber;
                }
                byte[] packet;
                // All three request builders reuse _ftpPayloadShared and _ftpRawDataShared, so
                // filling them and generating the packet both happen under _ftpBufferLock; only
                // the finished packet leaves the lock.
                lock (_ftpBufferLock)
                {
                    // Payload layout: bytes 0–1 hold the sequence in host byte order from
                    // BitConverter, 2 the session, 3 the opcode and 4 the block size cut to a
                    // byte. Bytes 8–11 hold the offset, and bytes 5–7 stay zero from this clear.
                    Array.Clear(_ftpPayloadShared, 0, _ftpPayloadShared.Length);
                    Array.Copy(BitConverter.GetBytes(seq), 0, _ftpPayloadShared, 0, 2);
                    _ftpPayloadShared[2] = _ftpSession;
                    _ftpPayloadShared[3] = FtpOpCode.BURST_READ_FILE;
                    _ftpPayloadShared[4] = (byte)_ftpBurstBlockSize;
                    Array.Copy(BitConverter.GetBytes(nextOffset), 0, _ftpPayloadShared, 8, 4);
                    Array.Clear(_ftpRawDataShared, 0, _ftpRawDataShared.Length);
                    _ftpRawDataShared[0] = 0; // target network
                    _ftpRawDataShared[1] = _targetSystemId;
                    _ftpRawDataShared[2] = _targetComponentId;
                    // The 251-byte payload follows the three target bytes, so _ftpRawDataShared
                    // must hold at least 254 bytes.
                    Array.Copy(_ftpPayloadShared, 0, _ftpRawDataShared, 3, 251);
                    var generator = new MAVLink.MavlinkParse();
                    // Each frame takes a fresh link sequence number, while the FTP sequence inside
                    // the payload stays as read above.
                    packet = generator.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL, _ftpRawDataShared, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
                }
                // The write runs under _writeLock but outside _ftpBufferLock, so a slow write does
                // not hold up the next request being built.
                if (_stream != null)
                {
                    lock (_writeLock)
                    {
                        _stream.Write(packet, 0, packet.Length);
                        _stream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                MavLinkService.VerboseLogHandler message;
                bool enabled;
                message = new MavLinkService.VerboseLogHandler(37, 1, out enabled);
                if(enabled) {
                    message.AppendLiteral("[SendNextBurstRequest] Write failed: ");
                    message.AppendFormatted(ex.Message);
                }
                LogFtpDebug(ref message);
            }
        }

        /// <summary>
        /// Sends a header-only FTP command with the given opcode and session and returns without
        /// waiting for a reply. Size, offset and data stay zero, and a write error is logged with
        /// the opcode and swallowed.
        /// </summary>
        private void SendFtpCommandNoWait(byte opcode, byte session)
        {
            try
            {
                ushort seq;
                lock (_ftpLock)
                {
                    seq = _ftpSeqNumber;
                }
                byte[] packet;
                lock (_ftpBufferLock)
                {
                    Array.Clear(_ftpPayloadShared, 0, _ftpPayloadShared.Length);
                    Array.Copy(BitConverter.GetBytes(seq), 0, _ftpPayloadShared, 0, 2);
                    _ftpPayloadShared[2] = session;
                    _ftpPayloadShared[3] = opcode;
                    Array.Clear(_ftpRawDataShared, 0, _ftpRawDataShared.Length);
                    _ftpRawDataShared[0] = 0; // target network
                    _ftpRawDataShared[1] = _targetSystemId;
                    _ftpRawDataShared[2] = _targetComponentId;
                    Array.Copy(_ftpPayloadShared, 0, _ftpRawDataShared, 3, 251);
                    var generator = new MAVLink.MavlinkParse();
                    packet = generator.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL, _ftpRawDataShared, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
                }
                if (_stream != null)
                {
                    lock (_writeLock)
                    {
                        _stream.Write(packet, 0, packet.Length);
                        _stream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                MavLinkService.VerboseLogHandler message;
                bool enabled;
                message = new MavLinkService.VerboseLogHandler(47, 2, out enabled);
                if(enabled) {
                    message.AppendLiteral("[SendFtpCommandNoWait] Write failed (opcode ");
                    message.AppendFormatted<byte>(opcode);
                    message.AppendLiteral("): ");
                    message.AppendFormatted(ex.Message);
                }
                LogFtpDebug(ref message);
            }
        }

        /// <summary>
        /// Builds the same frame as SendNextBurstRequest but with READ_FILE, asking for the single
        /// block at offset instead of a burst; write errors are only logged.
        /// </summary>
        private void SendReadFileRequest(uint offset)
        {
            try
            {
                ushort seq;
                lock (_ftpLock)
                {
                    seq = _ftpSeqNumber;
                }
                byte[] packet;
                lock (_ftpBufferLock)
                {
                    Array.Clear(_ftpPayloadShared, 0, _ftpPayloadShared.Length);
                    Array.Copy(BitConverter.GetBytes(seq), 0, _ftpPayloadShared, 0, 2);
                    _ftpPayloadShared[2] = _ftpSession;
                    _ftpPayloadShared[3] = FtpOpCode.READ_FILE;
                    _ftpPayloadShared[4] = (byte)_ftpBurstBlockSize;
                    Array.Copy(BitConverter.GetBytes(offset), 0, _ftpPayloadShared, 8, 4);
                    Array.Clear(_ftpRawDataShared, 0, _ftpRawDataShared.Length);
                    _ftpRawDataShared[0] = 0; // target network
                    _ftpRawDataShared[1] = _targetSystemId;
                    _ftpRawDataShared[2] = _targetComponentId;
                    Array.Copy(_ftpPayloadShared, 0, _ftpRawDataShared, 3, 251);
                    var generator = new MAVLink.MavlinkParse();
                    packet = generator.GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL, _ftpRawDataShared, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
                }
                if (_stream != null)
                {
                    lock (_writeLock)
                    {
                        _stream.Write(packet, 0, packet.Length);
                        _stream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                MavLinkService.VerboseLogHandler message;
                bool enabled;
                message = new MavLinkService.VerboseLogHandler(36, 1, out enabled);
                if(enabled) {
                    message.AppendLiteral("[SendReadFileRequest] Write failed: ");
                    message.AppendFormatted(ex.Message);
                }
                LogFtpDebug(ref message);
            }
        }

        /// <summary>
        /// Wrapper over SendFtpRequestCoreAsync that keeps only the reply, with three retries by
        /// default. The result is null when the core call produced no response.
        /// </summary>
        private async Task<MAVLink.mavlink_file_transfer_protocol_t?> SendFtpRequestAsync(byte opcode, byte session, uint offset, byte size, byte[]? data, CancellationToken cancellationToken, int maxRetries = 3)
        {
            var result = await SendFtpRequestCoreAsync(opcode, session, offset, size, data, cancellationToken, maxRetries);
            return result.Response;
        }
    }
}
