/*
 * Downloads a file from the autopilot over MAVLink FTP and saves it to a local path. It resets
 * sessions, opens the file read-only with retries, and takes the file size from the open ACK. It
 * then starts one burst read into shared burst fields guarded by _ftpLock, which other members of
 * the service fill as replies arrive; this method only polls them, reports progress and
 * re-requests when the burst stalls. Afterwards it takes the buffer and a snapshot of the received
 * ranges, fills any gaps with single READ_FILE requests in a reopened session, and writes the file
 * only when every byte up to the size is present.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using GcsX.Models;
using MAVLink;

namespace GcsX.Services;

public partial class MavLinkService
{
    /// <summary>
    /// Returns false when not connected, on any caught exception, on an oversized reported length
    /// or on an incomplete transfer, and true only after the file has been written. A cancellation
    /// during the initial wait escapes as an exception because that wait sits outside the try.
    /// </summary>
    public async Task<bool> DownloadFileViaFtpAsync(string remotePath, string localPath, Action<float>? progressCallback, CancellationToken cancellationToken)
    {
        if (!IsConnected || _stream == null) return false;
        _ftpInitFailed = false;

        // Ensure HEARTBEAT has been received so target system/component ids are known
        for (int i = 0; (_targetSystemId == 0 || _targetComponentId == 0) && i < 3000; i += 100)
        {
            await Task.Delay(100, cancellationToken);
        }

        // Encoding.ASCII turns each non-ASCII character into '?', so such a path reaches the
        // autopilot altered.
        byte[] encodedPath = Encoding.ASCII.GetBytes(remotePath);
        LogFtpDebug($"[DownloadFileViaFtpAsync] RemotePath: '{remotePath}', LocalPath: '{localPath}'");

        byte sessionId = 0;
        bool sessionOpen = false;
        try
        {
            // 1. Reset Sessions
            await SendFtpRequestAsync(FtpOpCode.RESET_SESSIONS, 0, 0, 0, null, cancellationToken);
            await Task.Delay(100, cancellationToken);

            // 2. Open File for Reading
            mavlink_file_transfer_protocol_t? openResponse = null;
            // Up to three open attempts. After each failure the sessions are reset and the loop
            // waits 300 ms. If all three fail, openResponse keeps the last reply, which may be a
            // NAK rather than null.
            int openAttempts = 0;
            while (openAttempts < 3 && !cancellationToken.IsCancellationRequested)
            {
                LogFtpDebug($"[DownloadFileViaFtpAsync] OpenFile attempt {openAttempts + 1}...");
                openResponse = await SendFtpRequestAsync(FtpOpCode.OPEN_FILE_RO, 0, 0, (byte)encodedPath.Length, encodedPath, cancellationToken);

                // Valid ACK → file opened
                if (openResponse.HasValue && openResponse.Value.payload[3] == FtpOpCode.ACK) break;

                LogFtpDebug($"[DownloadFileViaFtpAsync] OpenFile attempt {openAttempts + 1} failed. Resetting sessions and retrying...");
                await SendFtpRequestAsync(FtpOpCode.RESET_SESSIONS, 0, 0, 0, null, cancellationToken);
                await Task.Delay(300, cancellationToken);
                openAttempts++;
            }

            // Guard against timeout (openResponse == null) vs. genuine ACK
            if (!openResponse.HasValue)
                throw new Exception("OpenFile request timed out or was ignored by the autopilot.");

            if (openResponse.Value.payload[3] != FtpOpCode.ACK)
            {
                // On a NAK, the first data byte carries the error code.
                byte errorCode = openResponse.Value.payload[FtpDataOffset];
                throw new Exception($"OpenFile failed with NAK error code {errorCode}.");
            }

            // The ACK header's session byte becomes the session for every later request. It is
            // stored under _ftpLock so other users of that lock see it.
            sessionId = openResponse.Value.payload[2];
            lock (_ftpLock)
            {
                _ftpSession = sessionId;
            }
            // From here on, the outer finally closes this session on every exit path, including
            // the size check's early return.
            sessionOpen = true;
            bool finalSuccess = false;

            // The open ACK carries the file size in its first four data bytes.
            uint fileSize = BitConverter.ToUInt32(openResponse.Value.payload, FtpDataOffset);

            // Reject implausibly large reported sizes to avoid OOM
            if (fileSize > MaxFtpDownloadFileSize)
            {
                LogFtpDebug($"[DownloadFileViaFtpAsync] Autopilot reported an implausible file size for '{remotePath}' ({fileSize} bytes, max {MaxFtpDownloadFileSize}). Aborting download.");
                return false;
            }

            // Burst download through the shared buffer.
            byte[]? localDataBuffer = null;
            var localRanges = new FtpByteRanges();
            try
            {
                lock (_ftpLock)
                {
                    // The buffer is sized exactly to the reported file size. The range set, the
                    // byte counter and the end markers are reset so nothing from an earlier burst
                    // is counted. The completion source is created last, and the poll loop waits
                    // on it.
                    _ftpBurstBuffer = new byte[(int)fileSize];
                    _ftpBurstMaxSize = MaxFtpDownloadFileSize;
                    _ftpBurstReportedEnd = fileSize;
                    _ftpBurstBytesReceived = 0;
                    _ftpBurstRanges.Clear();
                    _ftpBurstEofRetryOffset = uint.MaxValue;
                    _ftpBurstKnownEnd = uint.MaxValue;
                    _ftpBurstLastNak = -1;
                    // 239 bytes per block is reused later as the chunk size for gap reads.
                    _ftpBurstBlockSize = 239;
                    _ftpBurstTcs = new TaskCompletionSource<bool>();
                }

                ushort burstSeq;
                lock (_ftpLock) { burstSeq = _ftpSeqNumber; }

                // Send Burst Read request for the whole file starting at offset 0
                byte[] burstRequest;
                lock (_ftpBufferLock)
                {
                    // Payload layout: bytes 0-1 sequence, 2 session, 3 opcode, 4 size, 8-11
                    // offset. Clearing first keeps stale bytes from a previous request out of the
                    // unused fields.
                    Array.Clear(_ftpPayloadShared, 0, _ftpPayloadShared.Length);
                    Array.Copy(BitConverter.GetBytes(burstSeq), 0, _ftpPayloadShared, 0, sizeof(ushort));
                    _ftpPayloadShared[2] = sessionId;
                    _ftpPayloadShared[3] = FtpOpCode.BURST_READ_FILE;
                    _ftpPayloadShared[4] = (byte)_ftpBurstBlockSize;
                    Array.Copy(BitConverter.GetBytes(0u), 0, _ftpPayloadShared, 8, sizeof(uint));

                    // The FILE_TRANSFER_PROTOCOL message body is target network, target system and
                    // target component, followed by the 251-byte payload.
                    Array.Clear(_ftpRawDataShared, 0, _ftpRawDataShared.Length);
                    _ftpRawDataShared[0] = 0;
                    _ftpRawDataShared[1] = _targetSystemId;
                    _ftpRawDataShared[2] = _targetComponentId;
                    Array.Copy(_ftpPayloadShared, 0, _ftpRawDataShared, 3, 251);

                    burstRequest = new MAVLink.MavlinkParse(false).GenerateMAVLinkPacket20(MAVLink.MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL, _ftpRawDataShared, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
                }

                // _writeLock keeps this frame from interleaving with frames written by other
                // senders on the same stream.
                lock (_writeLock)
                {
                    _stream.Write(burstRequest, 0, burstRequest.Length);
                    _stream.Flush();
                }

                DateTime burstStart = DateTime.UtcNow;
                _lastBurstPacketTime = DateTime.UtcNow;
                int resendCount = 0;
                int recoveryCount = 0;

                // Polls every 10 ms until the burst signals completion, the token is cancelled, or
                // one of the retry limits or the 45 s cap below ends the loop.
                while (!_ftpBurstTcs.Task.IsCompleted && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(10, cancellationToken);

                    var elapsedSinceStart = (DateTime.UtcNow - burstStart).TotalMilliseconds;
                    var timeSinceLastPacket = (DateTime.UtcNow - _lastBurstPacketTime).TotalMilliseconds;

                    float progress = 0;
                    uint nextMissing = uint.MaxValue;
                    lock (_ftpLock)
                    {
                        // Progress counts only the contiguous prefix, not every received byte. For
                        // example, with 1000 bytes where 0-499 and 700-999 have arrived, it
                        // reports 0.5.
                        progress = fileSize == 0 ? 0 : _ftpBurstRanges.ContiguousLength / (float)fileSize;
                        // Recovery: data arrived (so the transfer is alive and this is not
                        // just a host that ignores burst requests) but enough packets were
                        // lost that the burst has stalled — request the first gap.
                        if (_ftpBurstBytesReceived > 0 && timeSinceLastPacket > 400)
                        {
                            nextMissing = NextMissingBurstOffset();
                        }
                    }

                    progressCallback?.Invoke(progress);

                    // Each stall re-request resets the silence timer, so the next one can come no
                    // sooner than 400 ms later. After 30 re-requests the burst phase gives up and
                    // leaves the rest to gap recovery.
                    if (nextMissing != uint.MaxValue)
                    {
                        if (recoveryCount >= 30) break;
                        recoveryCount++;
                        _lastBurstPacketTime = DateTime.UtcNow;
                        SendNextBurstRequest(nextMissing);
                    }

                    lock (_ftpLock)
                    {
                        // If nothing at all has arrived 300 ms after the last start, the whole
                        // burst is requested again from offset 0.
                        if (_ftpBurstBytesReceived == 0 && elapsedSinceStart > 300)
                        {
                            nextMissing = 0;
                        }
                    }

                    if (nextMissing == 0)
                    {
                        // Restarting from 0 is allowed at most three times. Each restart also
                        // resets burstStart, which restarts the 45 s cap below.
                        if (resendCount >= 3) break;
                        resendCount++;
                        burstStart = DateTime.UtcNow;
                        _lastBurstPacketTime = DateTime.UtcNow;
                        SendNextBurstRequest(0);
                    }

                    if ((DateTime.UtcNow - burstStart).TotalMilliseconds > 45000) break;
                }

                if (_ftpBurstTcs.Task.IsCompleted)
                {
                    // Awaiting a completed task rethrows any fault or cancellation stored in it,
                    // so that outcome lands in the catch below.
                    await _ftpBurstTcs.Task;
                }
            }
            catch (Exception)
            {
                // Burst failure — continue to gap recovery below.
            }
            finally
            {
                // The buffer and a snapshot of the ranges are taken under the lock, and then the
                // shared fields are cleared. Later work uses only these local copies, and the
                // burst fields no longer point at this download.
                lock (_ftpLock)
                {
                    if (_ftpBurstBuffer != null)
                    {
                        localDataBuffer = _ftpBurstBuffer;
                        localRanges = _ftpBurstRanges.Snapshot();
                    }
                    _ftpBurstTcs = null;
                    _ftpBurstBuffer = null;
                }
            }

            if (localDataBuffer != null)
            {
                bool recoverySuccess = true;

                // Check if we missed any bytes; recover gaps through a
                // client-driven read loop.
                if (localRanges.ContiguousLength < fileSize)
                {
                    LogFtpDebug($"[DownloadFileViaFtpAsync] Gaps after burst: contiguous {localRanges.ContiguousLength} of {fileSize} bytes ({localRanges.Describe(fileSize)}). Resetting session and reopening file for recovery...");
                    
                    // Close existing session
                    if (sessionOpen)
                    {
                        // Opcode 3 is the one the final block uses to end a session. Failures here
                        // are ignored because the session reset that follows is sent anyway.
                        try { await SendFtpRequestAsync(3, sessionId, 0, 0, null, cancellationToken); } catch { }
                    }
                    try { await SendFtpRequestAsync(FtpOpCode.RESET_SESSIONS, 0, 0, 0, null, cancellationToken); } catch { }

                    mavlink_file_transfer_protocol_t? openRecovery = null;
                    int recoveryOpenAttempts = 0;
                    // Same retry scheme as the first open: three attempts, each failure followed
                    // by a reset and a 300 ms wait.
                    while (recoveryOpenAttempts < 3 && !cancellationToken.IsCancellationRequested)
                    {
                        LogFtpDebug($"[DownloadFileViaFtpAsync-Recovery] OpenFile attempt {recoveryOpenAttempts + 1}...");
                        openRecovery = await SendFtpRequestAsync(FtpOpCode.OPEN_FILE_RO, 0, 0, (byte)encodedPath.Length, encodedPath, cancellationToken);
                        
                        if (openRecovery.HasValue && openRecovery.Value.payload[3] == FtpOpCode.ACK) break; // Proper ACK
                        
                        await SendFtpRequestAsync(FtpOpCode.RESET_SESSIONS, 0, 0, 0, null, cancellationToken);
                        await Task.Delay(300, cancellationToken);
                        recoveryOpenAttempts++;
                    }

                    if (openRecovery.HasValue && openRecovery.Value.payload[3] == FtpOpCode.ACK)
                    {
                        // Gap reads must use the new session id, not the one from the burst.
                        sessionId = openRecovery.Value.payload[2];
                        lock (_ftpLock)
                        {
                            _ftpSession = sessionId;
                        }
                        sessionOpen = true;
                        LogFtpDebug($"[DownloadFileViaFtpAsync-Recovery] Reopened file successfully. New Session: {sessionId}");
                    }
                    else
                    {
                        LogFtpDebug("[DownloadFileViaFtpAsync-Recovery] Reopening file failed. Aborting recovery.");
                        recoverySuccess = false;
                        // Clearing sessionOpen keeps the final block from sending an end request
                        // for a session that was not reopened.
                        sessionOpen = false;
                    }
                }

                // Request missing segments
                if (recoverySuccess)
                {
                    byte blockSize = (byte)_ftpBurstBlockSize;
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Always restarts from offset 0, so each pass requests the lowest missing
                        // byte. uint.MaxValue means nothing is missing below fileSize.
                        uint gapOffset = localRanges.FirstGapFrom(0u, fileSize);
                        if (gapOffset == uint.MaxValue)
                        {
                            break; // Everything up to file size is contiguous
                        }

                        // The last chunk is trimmed to the bytes remaining. For example, with
                        // fileSize 1000 and a gap at 956, min(239, 44) asks for 44 bytes.
                        byte reqSize = (byte)Math.Min(blockSize, fileSize - gapOffset);
                        var response = await SendFtpRequestAsync(FtpOpCode.READ_FILE, sessionId, gapOffset, reqSize, null, cancellationToken);

                        // A timeout or a NAK ends recovery at once, with no retry of that chunk.
                        if (!response.HasValue || response.Value.payload[3] != FtpOpCode.ACK)
                        {
                            recoverySuccess = false;
                            break;
                        }

                        byte retSize = response.Value.payload[4];
                        // The data is placed at the offset the reply states, not the one
                        // requested. The bounds check keeps the copy inside the buffer.
                        uint retOffset = BitConverter.ToUInt32(response.Value.payload, 8);

                        if (retSize == 0 || !IsFtpDataSizeInRange(retSize, response.Value.payload) || retOffset + retSize > localDataBuffer.Length)
                        {
                            recoverySuccess = false;
                            break;
                        }

                        System.Array.Copy(response.Value.payload, FtpDataOffset, localDataBuffer, (int)retOffset, retSize);

                        // When the reply adds no new bytes and does not start past the gap, the
                        // next pass would request the same offset again, so recovery stops
                        // instead.
                        if (localRanges.Add(retOffset, retSize) == 0 && retOffset <= gapOffset)
                        {
                            // No forward progress — avoid an infinite loop.
                            recoverySuccess = false;
                            break;
                        }

                        if (progressCallback != null)
                        {
                            progressCallback(fileSize == 0 ? 0 : localRanges.ContiguousLength / (float)fileSize);
                        }
                    }

                    if (recoverySuccess)
                    {
                        LogFtpDebug($"[DownloadFileViaFtpAsync] Recovery completed successfully. Contiguous bytes: {localRanges.ContiguousLength}/{fileSize}");
                    }
                    else
                    {
                        LogFtpDebug($"[DownloadFileViaFtpAsync] Recovery failed, missing {localRanges.Describe(fileSize)}.");
                    }
                }

                // The file is written only when recovery did not fail and the whole reported size
                // is contiguous. Otherwise nothing is written and the method returns false.
                if (recoverySuccess && localRanges.ContiguousLength >= fileSize)
                {
                    // Write to disk. If the reported size matches the buffer exactly
                    // (the common case), skip the extra copy by writing the buffer
                    // directly instead of slicing it into a second array.
                    if (localDataBuffer.Length == (int)fileSize)
                    {
                        // File.WriteAllBytesAsync creates the file, or overwrites an existing one.
                        await File.WriteAllBytesAsync(localPath, localDataBuffer, cancellationToken);
                    }
                    else
                    {
                        using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                        await fileStream.WriteAsync(localDataBuffer.AsMemory(0, (int)fileSize), cancellationToken);
                    }
                    finalSuccess = true;
                }
            }

            return finalSuccess;
        }
        catch (Exception ex)
        {
            LogFtpDebug($"[DownloadFileViaFtpAsync] Exception: {ex.Message}");
            return false;
        }
        finally
        {
            // Ends whichever session is current: the original one, or the reopened one if recovery
            // replaced it. The caller's token is passed, so after cancellation this request may
            // throw, and that is only logged.
            if (sessionOpen)
            {
                LogFtpDebug("[DownloadFileViaFtpAsync] Ending session...");
                try
                {
                    await SendFtpRequestAsync(3, sessionId, 0, 0, null, cancellationToken);
                }
                catch (Exception ex)
                {
                    LogFtpDebug($"[DownloadFileViaFtpAsync] Failed to end session: {ex.Message}");
                }
            }
        }
    }
}
