/*
 * Downloads the autopilot's whole parameter set over MAVLink FTP by reading the packed file
 * @PARAM/param.pck. When that cannot be done, it hands off to FtpParamFallback or returns null,
 * and the log text names PARAM_REQUEST_LIST as the fallback path. FetchParametersViaFtpAsync waits
 * for the flight controller and its FTP capability, then probes the file with reset and open
 * requests under a budget from FtpProbePolicy. It runs a burst read whose state lives in
 * _ftpBurst* fields guarded by _ftpLock, fills leftover gaps with READ_FILE requests on a reopened
 * session, and passes the buffer to PackedParamDecoder. The remaining members add gimbal events
 * and small COMMAND_LONG helpers.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using MAVLink;
using System.Linq;
using System.Diagnostics;


namespace GcsX.Services;

public partial class MavLinkService
{
    /// <summary>
    /// Returns the decoded name-to-value map on success. The phases run in a fixed order: probe,
    /// burst read, gap recovery, then decode. Each phase feeds its locals into the next one.
    /// </summary>
    public async Task<Dictionary<string, float>?> FetchParametersViaFtpAsync(CancellationToken cancellationToken = default)
    {
        // Without a connection and stream no frame can be sent, so the method returns null at
        // once. No fallback is announced on this path.
        if (!IsConnected || _stream == null) return null;
        
        // Polls every 50 ms for up to 3000 ms until a flight controller is detected, then
        // continues whether or not one was seen. This wait sits outside the try, so a cancellation
        // thrown by Task.Delay here propagates to the caller.
        for (int waitTime = 0; !_hasDetectedFC && waitTime < 3000 && !cancellationToken.IsCancellationRequested; waitTime += 50)
        {
            await Task.Delay(50, cancellationToken);
        }

        LogFtpDebug($"[FetchParametersViaFtpAsync] Start. SystemId: {_targetSystemId}, ComponentId: {_targetComponentId}, Detected FC: {_hasDetectedFC}");

        // FTP 지원 여부가 아직 알려지지 않았으면 먼저 AUTOPILOT_VERSION으로 조회한다(최대 ~1초).
        // 응답이 없으면 기존 캐시 값을 사용한다.
        if (!_ftpCapabilityKnown)
        {
            RequestAutopilotVersion();
            int capWait = 0;
            while (!_ftpCapabilityKnown && capWait < 1000 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(50, cancellationToken);
                capWait += 50;
            }
        }

        // The hint records whether the FTP bit is known and set. It later selects the probe budget
        // and takes part in FtpProbePolicy.Decide.
        var hint = FtpProbePolicy.HintFrom(_ftpCapabilityKnown, _ftpSupported);
        // One stopwatch times every phase, so each log line shows the elapsed time since probing
        // began.
        var ftpWatch = Stopwatch.StartNew();
        LogDebug("[FTP-PARAM] 시작");

        // 이 연결에서 이미 이 보드가 @PARAM/param.pck를 답하지 않은 적이 있으면, 같은 결과가 반복될 뿐이다 —
        // 다시 프로브하지 않고 PARAM_REQUEST_LIST만 쓴다.
        if (_ftpParamProbeUnsupported)
        {
            LogDebug(
                "[FTP-PROBE] 이전 프로브에서 미지원으로 확인됨 → PARAM_REQUEST_LIST (재프로브 생략)");
            LogFtpDebug("[FTP-PROBE] result=CachedUnsupported — this board already failed the @PARAM/param.pck probe on this connection; using PARAM_REQUEST_LIST.");
            // The fallback is announced only when the call was not cancelled, which matches the
            // rule at the end of the method.
            if (!cancellationToken.IsCancellationRequested)
                AnnounceFtpFallback(FtpFallbackReason.NotAttempted);
            return null;
        }

        // The budget supplies the reset attempt count, the number of open rounds and the attempts
        // per round used below.
        var budget = FtpProbePolicy.BudgetFor(hint);
        LogDebug($"[FTP-PROBE] hint={hint} (capability known={_ftpCapabilityKnown}, FTP bit={_ftpSupported}) → 프로브 시도, {budget.Describe()}");
        LogFtpDebug($"[FTP-PROBE] hint={hint} (capability known={_ftpCapabilityKnown}, advertised={_ftpSupported}) — probing @PARAM/param.pck regardless of the advertised bit. Budget: {budget.Describe()}");

        // Restarts the FTP sequence number under _ftpLock because request senders read it under
        // the same lock. _ftpInitFailed is cleared so an old init failure cannot end this run
        // early.
        lock (_ftpLock) { _ftpSeqNumber = 0; }
        _ftpInitFailed = false;

        LogFtpDebug("[FetchParametersViaFtpAsync] Sending ResetSessions (opcode 2)...");
        // Clears any stale sessions before opening the file. The outcome is only logged, and the
        // probe below runs in every case.
        var resetResult = await SendFtpRequestCoreAsync(2, 0, 0, 0, null, cancellationToken, budget.ResetAttempts);
        if (resetResult.Response.HasValue)
        {
            // Byte 3 of an FTP payload holds the opcode, so a reply's ACK or NAK is read from
            // there.
            byte opcode = resetResult.Response.Value.payload[3];
            LogFtpDebug($"[FetchParametersViaFtpAsync] ResetSessions response opcode: {opcode} (128=ACK, 129=NAK)");
        }
        else if (resetResult.Outcome == FtpSendOutcome.InitFailed)
        {
            // "Failed to initialize MAVFTP"은 무응답이 아니라 실패다. 거부가 아니라서 ArduPilot은 다음 FTP 프레임에
            // 워커 초기화를 다시 시도하므로, 이것만으로는 OpenFileRO 프로브 결과를 알 수 없다.
            LogFtpDebug("[FetchParametersViaFtpAsync] ResetSessions was answered with 'failed to initialize MAVFTP' — not a timeout. ArduPilot re-attempts its FTP worker on the very next FTP frame, so this says nothing about the OpenFileRO probe; sending it.");
        }
        else if (resetResult.Outcome == FtpSendOutcome.NotSent)
        {
            LogFtpDebug("[FetchParametersViaFtpAsync] ResetSessions could not be sent (link gone or write failed).");
        }
        else
        {
            LogFtpDebug("[FetchParametersViaFtpAsync] ResetSessions timed out (continuing to the OpenFileRO probe anyway).");
        }

        string paramPath = "@PARAM/param.pck";
        byte[] pathBytes = System.Text.Encoding.ASCII.GetBytes(paramPath);
        LogFtpDebug($"[FetchParametersViaFtpAsync] Path: '{paramPath}', PathBytes.Length: {pathBytes.Length}, PathHex: {BitConverter.ToString(pathBytes).Replace("-", "")}");

        // Tracks whether a session is open, so the finally block knows to terminate it.
        byte session = 0;
        bool hasSession = false;

        try
        {
            mavlink_file_transfer_protocol_t? openResp = null;
            int capWait = 0;
            int initFailureRetries = 0; // "failed to initialize MAVFTP" 거부 전용 예산 — 별도
            bool openHitInitFailure = false; // 루프 밖까지 이유를 보존한다
            // capWait counts only ordinary failed rounds. Init-failure retries skip the increment
            // and draw on their own cap. With OpenRounds = 2, for example, up to two normal rounds
            // run plus up to InitFailureRetries extra attempts.
            while (capWait < budget.OpenRounds && !cancellationToken.IsCancellationRequested)
            {
                LogFtpDebug($"[FetchParametersViaFtpAsync] OpenFile probe round {capWait + 1}/{budget.OpenRounds}...");
                // Cleared before each round so that this round's init-failure outcome reflects
                // only its own request.
                _ftpInitFailed = false;
                // OPEN_FILE_RO opens the path read-only. The size byte is the ASCII path length.
                FtpSendResult openResult = await SendFtpRequestCoreAsync(
                    FtpOpCode.OPEN_FILE_RO,
                    0,
                    0,
                    (byte)pathBytes.Length,
                    pathBytes,
                    cancellationToken,
                    budget.OpenAttemptsPerRound);

                // Overwritten every round, so after the loop openResp and openHitInitFailure
                // describe only the last attempt.
                openResp = openResult.Response;
                openHitInitFailure = openResult.Outcome == FtpSendOutcome.InitFailed;
                if (openResp.HasValue && openResp.Value.payload[3] == FtpOpCode.ACK) break;

                // "failed to initialize MAVFTP"는 영구적인 거부가 아니다 — 펌웨어가 다음 FTP 프레임에
                // 워커 초기화를 다시 시도하므로 별도 예산(최대 4회, 2초 간격)으로 재시도한다.
                if (openHitInitFailure && initFailureRetries < FtpProbePolicy.InitFailureRetries && !cancellationToken.IsCancellationRequested)
                {
                    initFailureRetries++;
                    LogDebug($"[FTP-PROBE] 'failed to initialize MAVFTP' 응답 → 재시도 {initFailureRetries}/4 ({ftpWatch.ElapsedMilliseconds} ms)");
                    LogFtpDebug($"[FetchParametersViaFtpAsync] OpenFile probe was answered with 'failed to initialize MAVFTP' (the autopilot's FTP worker would not start). Retrying {initFailureRetries}/{FtpProbePolicy.InitFailureRetries} " +
                        $"after {FtpProbePolicy.InitFailureRetryDelayMs} ms — it re-attempts that allocation on the next FTP frame.");
                    await Task.Delay(FtpProbePolicy.InitFailureRetryDelayMs, cancellationToken);
                    continue;
                }

                // The reset and inter-round delay are skipped after the final round, so no time is
                // spent when no further probe will follow.
                capWait++;
                if (capWait >= budget.OpenRounds) break;

                LogFtpDebug($"[FetchParametersViaFtpAsync] OpenFile probe round {capWait} failed. Resetting sessions and retrying...");
                await SendFtpRequestAsync(FtpOpCode.RESET_SESSIONS, 0, 0, 0, null, cancellationToken, budget.ResetAttempts);
                await Task.Delay(FtpProbeBudget.InterRoundDelayMs, cancellationToken);
            }

            // 무응답(Timeout/InitFailed)과 명시적 거부(Nak)를 구분한다.
            byte probeErrno = 0;
            FtpProbeOutcome outcome;
            if (!openResp.HasValue)
                outcome = openHitInitFailure ? FtpProbeOutcome.InitFailed : FtpProbeOutcome.NoAnswer;
            else if (openResp.Value.payload[3] == FtpOpCode.ACK)
                outcome = FtpProbeOutcome.Ack;
            else
            {
                outcome = FtpProbeOutcome.Nak;
                // The errno is the first data byte of a NAK. When the payload is too short, 255 is
                // used so Decide always receives some value.
                probeErrno = openResp.Value.payload.Length > FtpDataOffset
                    ? openResp.Value.payload[FtpDataOffset]
                    : (byte)255;
            }

            // Decide combines the capability hint with the probe outcome and errno. It returns
            // whether to try FTP, a reason string and whether to remember the board as
            // unsupported.
            var decision = FtpProbePolicy.Decide(hint, outcome, probeErrno);
            LogDebug($"[FTP-PROBE] result={outcome} → {(decision.AttemptFtp ? "FTP 진행" : "PARAM_REQUEST_LIST 폴백")}: {decision.Reason} ({ftpWatch.ElapsedMilliseconds} ms)");
            LogFtpDebug($"[FTP-PROBE] result={outcome} — {decision.Reason}. Attempting FTP: {decision.AttemptFtp} ({ftpWatch.ElapsedMilliseconds} ms)");

            if (!decision.AttemptFtp)
            {
                // A cancelled probe never marks the board unsupported, so a cancellation cannot
                // suppress probing for the rest of the connection.
                if (decision.RememberUnsupported && !cancellationToken.IsCancellationRequested)
                {
                    _ftpParamProbeUnsupported = true;
                    LogFtpDebug("[FTP-PROBE] Remembering this board as having no packed-parameter FTP for the rest of this connection (cleared on disconnect or vehicle change).");
                }
                return FtpParamFallback(decision.Reason, ftpWatch,
                    FtpProbePolicy.FallbackReasonFor(outcome, probeErrno), cancellationToken);
            }

            // Guards against a policy decision to proceed when there is no reply to read the
            // session and size from.
            if (!openResp.HasValue)
                return FtpParamFallback("probe reported success with no response to read",
                    ftpWatch, FtpFallbackReason.TransferFailed, cancellationToken);

            // Byte 2 of the ACK is the session id. It is published to _ftpSession under _ftpLock,
            // and hasSession makes the finally block terminate it.
            session = openResp.Value.payload[2];
            lock (_ftpLock) { _ftpSession = session; }
            hasSession = true;
            // Reads the reported size as a uint from the start of the data field. Later steps
            // treat this value only as an estimate.
            uint fileSize = BitConverter.ToUInt32(openResp.Value.payload, FtpDataOffset);
            LogDebug($"[FTP-PARAM] OpenFile OK, 보고 크기={fileSize} (추정치) ({ftpWatch.ElapsedMilliseconds} ms)");

            // The size is checked against MaxFtpParamFileSize before the burst buffer is allocated
            // from it.
            if (fileSize > MaxFtpParamFileSize)
                return FtpParamFallback(
                    $"autopilot reported an implausible param file size ({fileSize} bytes, max {MaxFtpParamFileSize})",
                    ftpWatch, FtpFallbackReason.TransferFailed, cancellationToken);

            // These locals receive the burst state captured in the finally block below. For
            // knownEnd, uint.MaxValue means the end has not been confirmed.
            byte[]? burstBuffer = null;
            FtpByteRanges receivedRanges = new FtpByteRanges();
            uint knownEnd = uint.MaxValue;
            int lastNak = -1;
            int startRetries;

            // Phase 1: burst read
            try
            {
                lock (_ftpLock)
                {
                    // Adds 4096 spare bytes so data past an underestimated size still fits. For
                    // example, a reported 10000 gives 14096 bytes, and a reported 0 gives 4096.
                    _ftpBurstBuffer = new byte[Math.Max(fileSize + 4096, 4096)];
                    // Every burst field is reset together under the lock, so progress, gap and end
                    // calculations start from a clean state. The new completion source is what
                    // ends the wait loop when it completes.
                    _ftpBurstMaxSize = MaxFtpParamFileSize;
                    _ftpBurstReportedEnd = fileSize;
                    _ftpBurstBytesReceived = 0;
                    _ftpBurstRanges.Clear();
                    _ftpBurstEofRetryOffset = uint.MaxValue;
                    _ftpBurstKnownEnd = uint.MaxValue;
                    _ftpBurstLastNak = -1;
                    _ftpBurstBlockSize = 239; // Max FTP burst payload size
                    _ftpBurstTcs = new TaskCompletionSource<bool>();
                }

                ushort seqNum;
                // The sequence number is read under _ftpLock, the same lock used when it was
                // reset.
                lock (_ftpLock) { seqNum = _ftpSeqNumber; }

                byte[] burstBytes;
                // _ftpPayloadShared and _ftpRawDataShared are shared scratch arrays. They are
                // filled and packed into burstBytes while _ftpBufferLock is held, so another
                // sender cannot overwrite them mid-build.
                lock (_ftpBufferLock)
                {
                    System.Array.Clear(_ftpPayloadShared!, 0, _ftpPayloadShared!.Length);
                    // The payload layout is sequence in bytes 0–1, session in 2, opcode in 3,
                    // block size in 4, and file offset in bytes 8–11.
                    Array.Copy(BitConverter.GetBytes(seqNum), 0, _ftpPayloadShared!, 0, 2);
                    _ftpPayloadShared![2] = session;
                    _ftpPayloadShared![3] = FtpOpCode.BURST_READ_FILE;
                    _ftpPayloadShared![4] = (byte)_ftpBurstBlockSize;
                    Array.Copy(BitConverter.GetBytes((uint)0), 0, _ftpPayloadShared!, 8, 4); // Start at 0

                    System.Array.Clear(_ftpRawDataShared!, 0, _ftpRawDataShared!.Length);
                    _ftpRawDataShared![0] = 0; // target network
                    _ftpRawDataShared![1] = _targetSystemId;
                    _ftpRawDataShared![2] = _targetComponentId;
                    // A FILE_TRANSFER_PROTOCOL message is target network, target system and target
                    // component followed by the 251-byte FTP payload.
                    System.Array.Copy(_ftpPayloadShared!, 0, _ftpRawDataShared!, 3, 251);

                    var burstParser = new MAVLink.MavlinkParse(false);
                    burstBytes = burstParser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.FILE_TRANSFER_PROTOCOL, _ftpRawDataShared!, false, GcsSystemId, GcsComponentId, GetNextSequenceNumber());
                }

                // This exception is caught by the handler below, so a lost link moves straight to
                // the recovery and decode phases.
                if (_stream == null || !IsConnected) throw new Exception("Disconnected");

                // Holding _writeLock keeps this frame from interleaving with frames written by
                // other senders on the same stream.
                lock (_writeLock)
                {
                    _stream.Write(burstBytes, 0, burstBytes.Length);
                    _stream.Flush();
                }

                var startTime = DateTime.UtcNow;
                // Idle time is measured from _lastBurstPacketTime. The loop compares against it,
                // and re-requests reset it.
                _lastBurstPacketTime = DateTime.UtcNow;
                int idleRetries = 0;
                startRetries = 0;

                // Polls every 10 ms. The loop ends when the burst completion source finishes, on
                // cancellation, on an init failure, or when one of the timeouts below breaks out.
                while (!_ftpBurstTcs.Task.IsCompleted && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(10, cancellationToken);

                    // The flag is read without a lock. Once it is set, the burst is abandoned and
                    // whatever data has arrived goes to recovery.
                    if (_ftpInitFailed)
                    {
                        break;
                    }

                    double overallElapsedMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
                    double idleElapsedMs = (DateTime.UtcNow - _lastBurstPacketTime).TotalMilliseconds;

                    // Update progress
                    float progress = 0;
                    uint progressCeilingEnd = uint.MaxValue;
                    bool hasData;
                    lock (_ftpLock)
                    {
                        hasData = _ftpBurstBytesReceived > 0;
                        // Progress is the contiguous length over the end target. For example, 5000
                        // of 10000 bytes gives 0.5, and an end target of 0 gives 0.
                        uint endTarget = BurstEndTarget();
                        progress = (endTarget == 0) ? 0 : _ftpBurstRanges.ContiguousLength / (float)endTarget;
                        // 1초 이상 유휴일 때만 다음 누락 오프셋을 찾는다.
                        if (hasData && idleElapsedMs > FtpProbePolicy.BurstRetryIntervalMs)
                        {
                            // The code below treats a result of uint.MaxValue as having no missing
                            // offset.
                            progressCeilingEnd = NextMissingBurstOffset();
                        }
                    }
                    FtpDownloadProgressChanged?.Invoke(progress);

                    // Advanced recovery timeout (1 second idle or 120s total timeout)
                    if (hasData && idleElapsedMs > FtpProbePolicy.BurstRetryIntervalMs)
                    {
                        if (progressCeilingEnd == uint.MaxValue)
                        {
                            // 1초 무응답인데 누락 구간이 없다 — 버스트를 여기서 끝낸다.
                            LogDebug($"[FTP-PARAM] 버스트 무응답이지만 빈 구간 없음 → 완료 처리 ({overallElapsedMs:F0} ms)");
                            break;
                        }

                        // The prefix increment means BurstRetryAttempts − 1 re-requests are sent.
                        // With 4 attempts, the fourth idle interval breaks to recovery.
                        if (++idleRetries < FtpProbePolicy.BurstRetryAttempts)
                        {
                            uint resumeOffset = progressCeilingEnd;

                            // Restarting the idle clock makes the next re-request wait another
                            // full BurstRetryIntervalMs.
                            _lastBurstPacketTime = DateTime.UtcNow;
                            LogDebug($"[FTP-PARAM] 버스트 유휴 {FtpProbePolicy.BurstRetryIntervalMs:F0} ms → offset={resumeOffset}에서 재요청 ({idleRetries}/{FtpProbePolicy.BurstRetryAttempts})");
                            SendNextBurstRequest(resumeOffset);
                        }
                        else
                        {
                            LogDebug($"[FTP-PARAM] 버스트 유휴 재시도 한도 초과 (offset={progressCeilingEnd}) → 복구 단계로");
                            break;
                        }
                    }
                    else if (!hasData && idleElapsedMs > FtpProbePolicy.BurstRetryIntervalMs)
                    {
                        // No burst data received yet at all
                        if (++startRetries < FtpProbePolicy.BurstRetryAttempts)
                        {
                            _lastBurstPacketTime = DateTime.UtcNow;
                            LogDebug($"[FTP-PARAM] 버스트 시작 없음 → 재요청 ({startRetries}/{FtpProbePolicy.BurstRetryAttempts})");
                            SendNextBurstRequest(0);
                        }
                        else
                        {
                            LogDebug("[FTP-PARAM] 버스트가 시작되지 않음 → 복구 단계로");
                            break;
                        }
                    }
                    // Absolute maximum burst timeout = 120 seconds to support very slow and congested telemetry links
                    else if (overallElapsedMs > FtpProbePolicy.BurstGlobalSafetyMs)
                    {
                        LogDebug($"[FTP-PARAM] 버스트 전체 안전 타임아웃 {FtpProbePolicy.BurstGlobalSafetyMs:F0} ms");
                        break;
                    }
                }

                // Awaiting the completed task surfaces its result or exception. Any exception is
                // caught just below.
                if (_ftpBurstTcs.Task.IsCompleted)
                {
                    await _ftpBurstTcs.Task;
                }
            }
            catch (Exception)
            {
                // Proceed to recovery
            }
            finally
            {
                // Takes the buffer, range snapshot, confirmed end and last NAK under the lock. It
                // then nulls _ftpBurstTcs and _ftpBurstBuffer so the rest of the method works only
                // on local references.
                lock (_ftpLock)
                {
                    if (_ftpBurstBuffer != null)
                    {
                        burstBuffer = _ftpBurstBuffer;
                        receivedRanges = _ftpBurstRanges.Snapshot();
                        knownEnd = _ftpBurstKnownEnd;
                        lastNak = _ftpBurstLastNak;
                    }
                    _ftpBurstTcs = null;
                    _ftpBurstBuffer = null;
                }
            }

            // OpenFile이 돌려준 파일 크기는 추정치일 수 있으므로, 버스트가 확인한 끝(knownEnd)이 있으면 그것을 쓴다.
            uint ftpEffectiveFileSize = knownEnd != uint.MaxValue ? knownEnd : fileSize;

            // Phase 2: Check gaps and run binary recovery loop!
            if (burstBuffer != null)
            {
                // Defaults to true so the no-gap case goes straight to the gap loop, which exits
                // at once on an empty gap list.
                bool reopened = true;

                bool hasGaps = receivedRanges.ContiguousLength < ftpEffectiveFileSize;
                if (hasGaps)
                {
                    LogDebug($"[FTP-PARAM] 빈 구간: 연속 {receivedRanges.ContiguousLength}/{ftpEffectiveFileSize} 바이트, 누락 {receivedRanges.Describe(ftpEffectiveFileSize)}");
                    // This is where we reopen the file to execute binary read requests on missing gaps
                    LogFtpDebug($"[FetchParametersViaFtpAsync] Gaps after burst: contiguous {receivedRanges.ContiguousLength} of {ftpEffectiveFileSize} bytes ({receivedRanges.Describe(ftpEffectiveFileSize)}). Reopening for recovery...");

                    // Clean up current session
                    if (hasSession)
                    {
                        // Both cleanup requests swallow their exceptions, so a failure here never
                        // stops the reopen attempts.
                        try { await SendFtpRequestAsync(3, session, 0, 0, null, cancellationToken, 3); } catch { }
                    }
                    try { await SendFtpRequestAsync(FtpOpCode.RESET_SESSIONS, 0, 0, 0, null, cancellationToken, 3); } catch { }

                    mavlink_file_transfer_protocol_t? recoveryOpenResp = null;
                    startRetries = 0;
                    // Makes up to three reopen attempts, with a session reset and a 300 ms pause
                    // after each failed one.
                    while (startRetries < 3 && !cancellationToken.IsCancellationRequested)
                    {
                        LogFtpDebug($"[FetchParametersViaFtpAsync-Recovery] OpenFile attempt {startRetries + 1}...");
                        recoveryOpenResp = await SendFtpRequestAsync(FtpOpCode.OPEN_FILE_RO, 0, 0, (byte)pathBytes.Length, pathBytes, cancellationToken, 3);
                        if (recoveryOpenResp.HasValue && recoveryOpenResp.Value.payload[3] == FtpOpCode.ACK) break;
                        await SendFtpRequestAsync(FtpOpCode.RESET_SESSIONS, 0, 0, 0, null, cancellationToken, 3);
                        await Task.Delay(300, cancellationToken);
                        startRetries++;
                    }

                    if (recoveryOpenResp.HasValue && recoveryOpenResp.Value.payload[3] == FtpOpCode.ACK)
                    {
                        // The new session replaces the old one for the READ_FILE requests. The
                        // newly reported size is only logged and does not change
                        // ftpEffectiveFileSize.
                        session = recoveryOpenResp.Value.payload[2];
                        lock (_ftpLock) { _ftpSession = session; }
                        hasSession = true;
                        uint recoveredFileSize = BitConverter.ToUInt32(recoveryOpenResp.Value.payload, FtpDataOffset);
                        LogFtpDebug($"[FetchParametersViaFtpAsync-Recovery] Reopened. Session={session}, reported size={recoveredFileSize}");
                    }
                    else
                    {
                        LogFtpDebug($"[FetchParametersViaFtpAsync-Recovery] Reopening file failed.");
                        // Without a reopened file no gap reads are made. Clearing hasSession stops
                        // the finally block from sending a terminate.
                        reopened = false;
                        hasSession = false;
                    }
                }

                if (reopened)
                {
                    // Reads use the same block size as the burst, 239 as set above.
                    byte readSize = (byte)_ftpBurstBlockSize;
                    startRetries = 0;
                    // Makes up to three passes. Each pass recomputes the gaps from receivedRanges,
                    // so gaps filled in earlier passes drop out.
                    while (startRetries < 3 && !cancellationToken.IsCancellationRequested)
                    {
                        var gaps = receivedRanges.Gaps(ftpEffectiveFileSize).ToList();
                        if (gaps.Count == 0) break;

                        LogDebug($"[FTP-PARAM] 복구 {startRetries + 1}차: 누락 구간 {gaps.Count}개 재요청");

                        bool eof = false;
                        foreach (var (gapStart, gapEnd) in gaps)
                        {
                            uint off = gapStart;
                            while (off < gapEnd && !eof)
                            {
                                if (cancellationToken.IsCancellationRequested) break;
                                // Example: with a gap from 1000 to 1100 and off = 1000, want is
                                // 100. Larger gaps are read in 239-byte steps.
                                byte want = (byte)Math.Min(readSize, gapEnd - off);

                                var readResp = await SendFtpRequestAsync(FtpOpCode.READ_FILE, session, off, want, null, cancellationToken, 3);
                                // No reply ends work on this gap only. The pass moves on to the
                                // next gap, and the next pass retries it.
                                if (!readResp.HasValue)
                                {
                                    if (startRetries == 0)
                                    {
                                        LogDebug($"[FTP-PARAM] 복구 읽기 무응답: off={off}, want={want}");
                                        break;
                                    }
                                    break;
                                }

                                byte opcode = readResp.Value.payload[3];
                                if (opcode != FtpOpCode.ACK) // NAK
                                {
                                    byte errCode = readResp.Value.payload.Length > FtpDataOffset ? readResp.Value.payload[FtpDataOffset] : (byte)255;
                                    // The code treats errno 6 or 2 as end of file.
                                    // ftpEffectiveFileSize shrinks to that offset, for example
                                    // from 12000 to 11872, and eof ends the whole pass.
                                    if (errCode == 6 || errCode == 2) // EOF
                                    {
                                        if (off < ftpEffectiveFileSize)
                                        {
                                            ftpEffectiveFileSize = off;
                                            LogDebug($"[FTP-PARAM] EOF 확인: 실제 파일 끝={off} (OpenFile 보고={fileSize})");
                                        }
                                        eof = true;
                                        break;
                                    }

                                    // Any other NAK abandons this gap for the current pass. Both
                                    // branches break, and the first pass also logs the errno.
                                    if (startRetries == 0)
                                    {
                                        LogDebug($"[FTP-PARAM] 복구 읽기 거부: off={off}, want={want}, errno={errCode}");
                                        break;
                                    }
                                    break;
                                }

                                // Decode successful read
                                byte chunk = readResp.Value.payload[4];
                                uint chunkOff = BitConverter.ToUInt32(readResp.Value.payload, 8);

                                // Rejects empty chunks, sizes that do not fit the reply payload,
                                // and writes that would run past the end of burstBuffer.
                                if (chunk == 0 || !IsFtpDataSizeInRange(chunk, readResp.Value.payload) || chunkOff + chunk > (uint)burstBuffer.Length)
                                {
                                    break;
                                }

                                Array.Copy(readResp.Value.payload, FtpDataOffset, burstBuffer, (int)chunkOff, chunk);
                                receivedRanges.Add(chunkOff, chunk);
                                FtpDownloadProgressChanged?.Invoke(ftpEffectiveFileSize == 0 ? 0 : receivedRanges.ContiguousLength / (float)ftpEffectiveFileSize);

                                // Progress follows the end of the returned chunk. A reply that
                                // does not move past off stops this gap.
                                uint advanced = chunkOff + chunk;
                                if (advanced <= off) break; // 진행 없음 — 같은 구간을 되풀이해 읽지 않는다
                                off = advanced;
                            }
                            if (eof) break;
                        }

                        startRetries++;
                    }

                    LogDebug($"[FTP-PARAM] 복구 종료: 연속 {receivedRanges.ContiguousLength}/{ftpEffectiveFileSize} 바이트, 구간 {receivedRanges.RangeCount}개");
                }
            }

            // Phase 3: Decode & Parse!
            try
            {
                // Decoding runs only when at least one byte was received. Otherwise the code below
                // falls back.
                if (burstBuffer != null && receivedRanges.TotalBytes > 0)
                {
                    // Decodes only the contiguous prefix, limited to the buffer size and to a
                    // nonzero effective size. For example, contiguous 12000 with effective end
                    // 11872 decodes 11872 bytes.
                    uint fileBytes = Math.Min(receivedRanges.ContiguousLength, (uint)burstBuffer.Length);
                    uint effectiveFileSize = ftpEffectiveFileSize;
                    if (effectiveFileSize > 0 && effectiveFileSize < fileBytes)
                    {
                        fileBytes = effectiveFileSize;
                    }

                    // The decoder also receives the ranges, so it can tell received bytes from
                    // holes.
                    var decodeResult = PackedParamDecoder.Decode(
                        burstBuffer, fileBytes, receivedRanges);
                    LogDebug($"[FTP-PARAM] 디코딩: {decodeResult.Describe()} ({ftpWatch.ElapsedMilliseconds} ms)");
                    LogFtpDebug($"[FetchParametersViaFtpAsync] Decode: {decodeResult.Describe()}");

                    string decodeErrorReason;
                    // An incomplete decode is turned into a reason string plus transfer
                    // statistics, and the method falls back with TransferFailed.
                    if (!decodeResult.IsComplete)
                    {
                        decodeErrorReason = decodeResult.Status switch
                        {
                            PackedParamDecoder.DecodeStatus.TooShort =>
                                $"only {fileBytes} contiguous bytes arrived",
                            PackedParamDecoder.DecodeStatus.BadMagic =>
                                $"bad magic 0x{decodeResult.MagicValue:X4} (expected 0x671B/0x671C)",
                            PackedParamDecoder.DecodeStatus.UnknownType =>
                                "hit an invalid AP_Param type — the delta-decode lost sync",
                            PackedParamDecoder.DecodeStatus.Truncated =>
                                $"ran out of received bytes after {decodeResult.DecodedEntries} of {decodeResult.NumParams} parameters",
                            _ =>
                                $"decoded {decodeResult.DecodedEntries} of the {decodeResult.NumParams} parameters the file declares"
                        };
                        return FtpParamFallback(
                            $"{decodeErrorReason}; contiguous={receivedRanges.ContiguousLength}, " +
                            $"total={receivedRanges.TotalBytes}, ranges={receivedRanges.RangeCount}, " +
                            $"reportedSize={fileSize}, effectiveEnd={ftpEffectiveFileSize}" +
                            (lastNak >= 0 ? $", lastBurstNak={lastNak}" : ""),
                            ftpWatch,
                            FtpFallbackReason.TransferFailed,
                            cancellationToken);
                    }

                    LogDebug($"[FTP-PARAM] 성공: {decodeResult.Parameters.Count}개 / 파일 명시 {decodeResult.NumParams}개 ({ftpWatch.ElapsedMilliseconds} ms)");
                    LogFtpDebug($"[FetchParametersViaFtpAsync] Packed parameters decoded successfully: Count={decodeResult.Parameters.Count}");

                    return decodeResult.Parameters;
                }

                return FtpParamFallback(burstBuffer == null ? "burst read produced no buffer" : "burst read returned no data at all",
                    ftpWatch, FtpFallbackReason.TransferFailed, cancellationToken);
            }
            catch (Exception ex)
            {
                LogFtpDebug($"[FetchParametersViaFtpAsync] Error assembling parameter dictionary: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            LogFtpDebug($"[FetchParametersViaFtpAsync] Exception: {ex.Message}");
        }
        finally
        {
            // The finally block also runs after each return inside the try. The terminate is sent
            // without waiting for a reply.
            if (hasSession)
            {
                LogFtpDebug("[FetchParametersViaFtpAsync] Ending session (fire and forget)...");
                SendFtpCommandNoWait(1, session); // TerminateSession
            }
        }

        // Only the exception paths reach this point. They announce TransferFailed unless the call
        // was cancelled, and return null.
        LogDebug($"[FTP-PARAM] 실패로 종료 → PARAM_REQUEST_LIST 폴백 ({ftpWatch.ElapsedMilliseconds} ms)");
        // 취소된 경우에는 폴백을 알리지 않는다.
        if (!cancellationToken.IsCancellationRequested)
            AnnounceFtpFallback(FtpFallbackReason.TransferFailed);
        return null;
    }

    /// <summary>
    /// Subscribers receive decoded gimbal attitude and gimbal manager information.
    /// </summary>
    public event Action<GimbalAttitude>? GimbalAttitudeReceived;
    public event Action<GimbalManagerInfo>? GimbalManagerInformationReceived;
    /// <summary>GIMBAL_MANAGER_STATUS — 어느 짐벌이 이 명령을 받는지(= 이 시스템의 GCS 제어권 보유 여부)</summary>
    public event Action<byte, byte, byte>? GimbalManagerStatusReceived;

    /// <summary>짐벌 매니저 정보 1회 요청 — 응답은 GIMBAL_MANAGER_INFORMATION 수신 이벤트로 받는다.</summary>
    public void RequestGimbalManagerInformation()
    {
        // The message id is passed as param1 of MAV_CMD_REQUEST_MESSAGE, which COMMAND_LONG
        // carries as a float.
        const float msgId = 280; // GIMBAL_MANAGER_INFORMATION
        SendCommandLong(
            512, // MAV_CMD_REQUEST_MESSAGE
            msgId,
            0, 0, 0, 0, 0, 0);
    }

    /// <summary>GIMBAL_DEVICE_ATTITUDE_STATUS를 요청 주기로 스트리밍</summary>
    public void SetGimbalAttitudeStream(bool on)
    {
        const ushort msgId = 285; // GIMBAL_DEVICE_ATTITUDE_STATUS
        var intervalUs = on ? 100000f : -1f; // 10Hz / 중지
        // MAV_CMD_SET_MESSAGE_INTERVAL takes the message id as param1 and the interval in
        // microseconds as param2. An interval of -1 asks the autopilot to stop sending the
        // message.
        SendCommandLong(
            511, // MAV_CMD_SET_MESSAGE_INTERVAL
            msgId, intervalUs, 0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Delegates to SetMountModeAsync with MAVLINK_TARGETING and returns that call's task
    /// unchanged.
    /// </summary>
    public Task<MAVLink.MAV_RESULT?> ConfigureGimbalTargetingAsync()
    {
        return SetMountModeAsync(MAVLink.MAV_MOUNT_MODE.MAVLINK_TARGETING);
    }
}
