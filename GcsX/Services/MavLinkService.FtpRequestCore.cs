/*
 * Sends one MAVLink FTP request and waits for its reply, retrying on timeout. The FTP sequence
 * number is read under _ftpLock, and the payload is built in shared buffers under _ftpBufferLock.
 * The payload is encoded once into a FILE_TRANSFER_PROTOCOL v2 packet, and the same bytes are
 * resent on every attempt. Each attempt puts a fresh TaskCompletionSource into _ftpResponseTcs and
 * races it against a per-attempt timeout. The result is tagged Answered, NotSent, InitFailed or
 * TimedOut, and an answer advances the stored FTP sequence.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq;
using MAVLink;
using GcsX.Models;

namespace GcsX.Services
{
    public partial class MavLinkService
    {
        /// <summary>
        /// If maxRetries is zero or negative, the loop never runs and TimedOut is returned without
        /// sending anything.
        /// </summary>
        private async Task<FtpSendResult> SendFtpRequestCoreAsync(byte opcode, byte session, uint offset, byte size, byte[] data, CancellationToken cancellationToken, int maxRetries = 3)
        {
            // Get sequence number and build payload without holding lock during send
            ushort currentSeq;
            // The stored sequence only advances after a reply, so every retry of this request
            // carries the same sequence number.
            lock (_ftpLock)
            {
                currentSeq = _ftpSeqNumber;
            }

            byte[] packetBytes;
            lock (_ftpBufferLock)
            {
                // Clear and build FTP payload
                Array.Clear(_ftpPayloadShared, 0, _ftpPayloadShared.Length);
                // Payload layout: bytes 0-1 hold the sequence, 2 the session, 3 the opcode, 4 the
                // size, and 8-11 the offset; bytes 5-7 stay zero from the Clear.
                Array.Copy(BitConverter.GetBytes(currentSeq), 0, _ftpPayloadShared, 0, 2);
                _ftpPayloadShared[2] = session;
                _ftpPayloadShared[3] = opcode;
                _ftpPayloadShared[4] = size;
                Array.Copy(BitConverter.GetBytes(offset), 0, _ftpPayloadShared, 8, 4);

                if (data != null && data.Length > 0)
                {
                    // Data is cut to fit the 251-byte payload; with a 12-byte header, at most 239
                    // bytes are copied.
                    Array.Copy(data, 0, _ftpPayloadShared, FtpDataOffset, Math.Min(data.Length, 251 - FtpDataOffset));
                }

                // Build FILE_TRANSFER_PROTOCOL message wrapper
                Array.Clear(_ftpRawDataShared, 0, _ftpRawDataShared.Length);
                // The wrapper is 3 target bytes followed by the 251-byte FTP payload.
                _ftpRawDataShared[0] = 0;  // target_network
                _ftpRawDataShared[1] = _targetSystemId;
                _ftpRawDataShared[2] = _targetComponentId;
                Array.Copy(_ftpPayloadShared, 0, _ftpRawDataShared, 3, 251);

                // Generate MAVLink packet
                MAVLink.MavlinkParse parser = new MAVLink.MavlinkParse(false);
                // Encoding stays inside the buffer lock because it reads _ftpRawDataShared, which
                // another caller could otherwise overwrite; GetNextSequenceNumber is the
                // link-level counter, separate from the FTP sequence.
                packetBytes = parser.GenerateMAVLinkPacket20(
                    MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL,
                    _ftpRawDataShared,
                    false,
                    GcsSystemId,
                    GcsComponentId,
                    GetNextSequenceNumber()
                );
            }

            // Log OUT packet details
            string fullHex = data != null ? BitConverter.ToString(data).Replace("-", "") : "null";
            // NULs are escaped so that null-terminated path strings stay readable in the log.
            string fullStr = data != null ? System.Text.Encoding.ASCII.GetString(data).Replace("\0", "\\0") : "null";
            string logHex = BitConverter.ToString(packetBytes).Replace("-", "");

            // Suppress noisy logging for routine polling opcodes (BurstReadFile, ReadFile).
            // These are sent frequently during full FTP syncs.
            if (opcode != FtpOpCode.BURST_READ_FILE && opcode != FtpOpCode.READ_FILE)
            {
                LogFtpDebug($"[SendFtpRequestAsync] OUT - Seq: {currentSeq}, Opcode: {opcode}, Session: {session}, Offset: {offset}, Size: {size}, Data(Hex): {fullHex}, Data(Str): {fullStr}");
                LogFtpDebug($"[SendFtpRequestAsync] OUT - Packet (Hex): {logHex}");
            }

            int retry = 0;
            while (retry < maxRetries)
            {
                // After a failed attempt, stop retrying immediately if the init-time
                // probe flagged the link as not viable.
                if (retry > 0 && _ftpInitFailed)
                {
                    // This check only runs after a failed attempt, so the first attempt is always
                    // sent.
                    return new FtpSendResult(null, FtpSendOutcome.InitFailed);
                }

                TaskCompletionSource<mavlink_file_transfer_protocol_t> tcs;
                lock (_ftpLock)
                {
                    // A new completion source per attempt replaces the previous one, so a
                    // completed source from an earlier attempt is never awaited again.
                    _ftpResponseTcs = new TaskCompletionSource<mavlink_file_transfer_protocol_t>();
                    tcs = _ftpResponseTcs;
                }

                // Send without holding FTP lock - just use write lock for thread safety
                if (_stream == null || !IsConnected)
                {
                    // A missing or disconnected stream ends the call at once instead of using up
                    // retries.
                    return new FtpSendResult(null, FtpSendOutcome.NotSent);
                }

                try
                {
                    lock (_writeLock)
                    {
                        // _writeLock serialises writes with any other code writing to the shared
                        // _stream.
                        _stream.Write(packetBytes, 0, packetBytes.Length);
                        _stream.Flush();
                    }
                }
                catch (Exception ex)
                {
                    LogFtpDebug($"[SendFtpRequestAsync] Write failed: {ex.Message}");
                    // Write errors are not retried.
                    return new FtpSendResult(null, FtpSendOutcome.NotSent);
                }

                // Wait for ACK/NAK; the timeout depends on the attempt number.
                int timeoutMs = FtpProbePolicy.AttemptTimeoutMs(retry);
                // If the token is cancelled, the delay finishes at once and is treated like a
                // timeout, so each remaining attempt still sends the packet before ending in
                // TimedOut.
                var timeoutTask = Task.Delay(timeoutMs, cancellationToken);
                var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
                // This is checked even when a reply arrived, so an init failure overrides that
                // reply.
                if (_ftpInitFailed) return new FtpSendResult(null, FtpSendOutcome.InitFailed);
                if (completedTask == tcs.Task)
                {
                    try
                    {
                        var response = await tcs.Task;

                        // response.payload is already aligned to the start of the FTP payload (12-byte header + data)
                        ushort respSeq = BitConverter.ToUInt16(response.payload, 0);
                        byte respSession = response.payload[2];
                        byte respOpcode = response.payload[3];
                        byte respSize = response.payload[4];
                        uint respOffset = BitConverter.ToUInt32(response.payload, 8);
                        string respFullData = response.payload.Length > FtpDataOffset
                            ? BitConverter.ToString(response.payload, FtpDataOffset, Math.Min(response.payload.Length - FtpDataOffset, 30)).Replace("-", "")
                            : "";

                        // Log IN response details
                        if (!((opcode == FtpOpCode.READ_FILE || opcode == FtpOpCode.BURST_READ_FILE) && (respOpcode == FtpOpCode.ACK))) // Suppress routine success ACKs for reads and burst reads
                        {
                            LogFtpDebug($"[SendFtpRequestAsync] IN  - ACK/NAK Received. Seq: {respSeq}, Session: {respSession}, Opcode: {respOpcode}, Size: {respSize}, Offset: {respOffset}, Data(Hex, first 30B): {respFullData}");
                        }

                        lock (_ftpLock)
                        {
                            // The next request uses the reply's sequence plus one, which wraps so
                            // that 65535 becomes 0.
                            _ftpSeqNumber = (ushort)((respSeq + 1) % 65536);
                        }
                        return new FtpSendResult(response, FtpSendOutcome.Answered);
                    }
                    catch (Exception ex)
                    {
                        // A faulted reply task falls through to the next attempt.
                        LogFtpDebug($"[SendFtpRequestAsync] Task exception: {ex.Message}");
                    }
                }
                else
                {
                    LogFtpDebug($"[SendFtpRequestAsync] Timeout ({timeoutMs}ms) on attempt {retry + 1}, opcode {opcode}, offset {offset}.");
                }
                retry++;
            }
            // Reached only when every attempt timed out or faulted.
            return new FtpSendResult(null, FtpSendOutcome.TimedOut);
        }
    }
}
