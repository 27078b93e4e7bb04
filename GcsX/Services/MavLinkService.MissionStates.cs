/*
 * Writes a single parameter with retries, and holds the per-transfer state for MAVLink mission
 * upload and download handshakes. A parameter write counts as confirmed only when a matching
 * ParameterReceived echo arrives. The upload state starts with SendCount, then answers each
 * vehicle request by calling sendItem, and completes its task when a MISSION_ACK arrives. The
 * download state starts with SendRequestList, learns the count, requests items one at a time in
 * order, and completes with the items sorted by sequence after sending its own ack. Each OnMessage
 * ignores packets for another mission type or failing IsReplyFromTarget, and releases the advanced
 * semaphore whenever the transfer moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GcsX.Models;

namespace GcsX.Services
{
    public partial class MavLinkService
    {
        /// <summary>
        /// Each of up to five attempts sends the same packet and waits 700 ms for a name match,
        /// compared case-insensitively; the first echo ends the loop even if its value differs.
        /// When every attempt times out or throws, ParameterSetFailed is raised instead of an
        /// exception.
        /// </summary>
        private async Task WriteParameterWithRetriesAsync(string paramName, float value)
        {
            byte[] packet = BuildParamSetPacket(paramName, value);
            int maxAttempts = 5;
            int timeoutMs = 700;
            bool acknowledged = false;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // A fresh source per attempt keeps each wait independent, and
                // RunContinuationsAsynchronously stops the awaiting code from running inline on
                // whichever thread raises ParameterReceived.
                var tcs = new TaskCompletionSource<float>(TaskCreationOptions.RunContinuationsAsynchronously);
                Action<string, float, ushort, ushort> onParameter = (name, val, index, count) =>
                {
                    if (name.Equals(paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        tcs.TrySetResult(val);
                    }
                };
                // Subscribing before the write means an echo that arrives right after the flush is
                // not missed.
                ParameterReceived += onParameter;
                try
                {
                    LogFtpDebug($"[SetParameter] Attempt {attempt}/{maxAttempts} - Writing {paramName} = {value}");
                    // _writeLock serialises this write with other writers so packet bytes cannot
                    // interleave on the stream.
                    lock (_writeLock)
                    {
                        _stream.Write(packet, 0, packet.Length);
                        _stream.Flush();
                    }

                    Task timeout = Task.Delay(timeoutMs);
                    if (await Task.WhenAny(tcs.Task, timeout).ConfigureAwait(continueOnCapturedContext: false) == tcs.Task)
                    {
                        float result = await tcs.Task.ConfigureAwait(continueOnCapturedContext: false);
                        // Tolerance is 0.0001; e.g. requesting 1.5 when the controller stores 1.0
                        // logs an adjusted value but still counts as acknowledged.
                        if (Math.Abs(result - value) > 0.0001f)
                        {
                            LogFtpDebug($"[SetParameter] ACK with adjusted value for {paramName}: requested {value}, FC stored {result} (clamped/rounded)");
                        }
                        else
                        {
                            LogFtpDebug($"[SetParameter] SUCCESS - Acknowledged {paramName} = {value} on attempt {attempt}");
                        }

                        acknowledged = true;
                        break;
                    }

                    LogFtpDebug($"[SetParameter] TIMEOUT on attempt {attempt} for {paramName} = {value}");
                }
                catch (Exception ex)
                {
                    // A failed write or wait only ends this attempt; the loop moves on to the next
                    // one.
                    LogFtpDebug($"[SetParameter] Write/Wait failed on attempt {attempt}: {ex.Message}");
                }
                finally
                {
                    // Removed on every path so handlers from earlier attempts never pile up on the
                    // event.
                    ParameterReceived -= onParameter;
                }
            }

            if (!acknowledged)
            {
                LogFtpDebug($"[SetParameter] FAILED permanently after {maxAttempts} attempts for {paramName} = {value}");
                ParameterSetFailed?.Invoke(paramName, value);
            }
        }

        /// <summary>
        /// Mutable state for one upload, driven by OnMessage as the vehicle asks for items by
        /// sequence number.
        /// </summary>
        private sealed class MissionUploadState
        {
            public MavLinkService service;

            public int count;

            public byte missionType;

            public string tag;

            /// <summary>
            /// Records which sequence numbers the vehicle has asked for; its AllRequested check
            /// decides whether a final accept really counts.
            /// </summary>
            public MissionUploadTracker requested;

            public TaskCompletionSource<bool> tcs;

            /// <summary>
            /// Released once per accepted new request and once on the final ack, so a waiter can
            /// see the transfer advance.
            /// </summary>
            public SemaphoreSlim advanced;

            /// <summary>
            /// Written with Volatile.Write so a reader on another thread sees the newest requested
            /// sequence.
            /// </summary>
            public int lastRequested;

            public Action<int> sendItem;

            /// <summary>
            /// Progress is reported only when this rises, so a lower or repeated sequence does not
            /// move progress backwards.
            /// </summary>
            public int highestRequested;

            public IProgress<(int Current, int Total)> progress;

            internal void SendCount()
            {
                service.SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_COUNT, new MAVLink.mavlink_mission_count_t((ushort)count, service._targetSystemId, service._targetComponentId, missionType));
            }

            /// <summary>
            /// Handles MISSION_REQUEST_INT (51), the older MISSION_REQUEST (40) and MISSION_ACK
            /// (47); both request forms lead to the same send path below.
            /// </summary>
            internal void OnMessage(MAVLink.MAVLinkMessage pkt)
            {
                try
                {
                    int seq;
                    if (pkt.msgid == 51)
                    {
                        MAVLink.mavlink_mission_request_int_t request = (MAVLink.mavlink_mission_request_int_t)pkt.data;
                        if (request.mission_type != missionType)
                        {
                            return;
                        }

                        if (!service.IsReplyFromTarget(pkt, request.target_system, request.target_component))
                        {
                            return;
                        }

                        seq = request.seq;
                    }
                    else if (pkt.msgid == 40)
                    {
                        MAVLink.mavlink_mission_request_t request = (MAVLink.mavlink_mission_request_t)pkt.data;
                        if (request.mission_type != missionType)
                        {
                            return;
                        }

                        if (!service.IsReplyFromTarget(pkt, request.target_system, request.target_component))
                        {
                            return;
                        }

                        seq = request.seq;
                    }
                    else
                    {
                        if (pkt.msgid == 47)
                        {
                            MAVLink.mavlink_mission_ack_t ack = (MAVLink.mavlink_mission_ack_t)pkt.data;
                            if (ack.mission_type != missionType)
                            {
                                return;
                            }

                            if (!service.IsReplyFromTarget(pkt, ack.target_system, ack.target_component))
                            {
                                return;
                            }

                            // Ack type 0 is taken as accepted, yet an accept counts as failure
                            // unless every item was requested; e.g. count 5 with only 0–3
                            // requested gives false.
                            bool accepted = ack.type == 0;
                            if (!accepted)
                            {
                                service.LogFtpDebug($"[{tag}] vehicle rejected the upload: {(MAVLink.MAV_MISSION_RESULT)ack.type}");
                            }
                            else if (!requested.AllRequested)
                            {
                                service.LogFtpDebug($"[{tag}] ACCEPTED after only {requested.DistinctRequested}/{count} items were requested — treating as failure");
                                accepted = false;
                            }

                            // TrySetResult lets a repeated ack pass without throwing after the
                            // task has already completed.
                            tcs.TrySetResult(accepted);
                            advanced.Release();
                        }

                        return;
                    }

                    // The item is sent and the semaphore released only when MarkRequested returns
                    // true; otherwise the request is dropped.
                    if (requested.MarkRequested(seq))
                    {
                        Volatile.Write(ref lastRequested, seq);
                        sendItem(seq);
                        if (seq > highestRequested)
                        {
                            highestRequested = seq;
                            // Reports seq + 1 items as sent; e.g. a request for seq 2 of 5 reports
                            // (3, 5).
                            progress?.Report((seq + 1, count));
                        }

                        advanced.Release();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Mutable state for one download; the item list is built in byseq and handed back through
        /// tcs once every sequence up to expected is present.
        /// </summary>
        private sealed class MissionDownloadState
        {
            public MavLinkService service;

            public byte missionType;

            /// <summary>
            /// Negative until a MISSION_COUNT is accepted; OnMessage uses that to accept only the
            /// first count and to drop items that arrive before it.
            /// </summary>
            public int expected;

            public TaskCompletionSource<List<MissionItemData>> tcs;

            public IProgress<(int Current, int Total)> progress;

            public SemaphoreSlim advanced;

            /// <summary>
            /// Keyed by sequence so out-of-order or repeated items are stored once.
            /// </summary>
            public Dictionary<int, MissionItemData> byseq;

            /// <summary>
            /// Lowest sequence not yet received, and the one requested next.
            /// </summary>
            public int nextWanted;

            internal void SendRequestList()
            {
                service.SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_REQUEST_LIST, new MAVLink.mavlink_mission_request_list_t(service._targetSystemId, service._targetComponentId, missionType));
            }

            internal void RequestItem(int seq)
            {
                service.SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_REQUEST_INT, new MAVLink.mavlink_mission_request_int_t((ushort)seq, service._targetSystemId, service._targetComponentId, missionType));
            }

            internal void SendAck()
            {
                service.SendMavMessage(MAVLink.MAVLINK_MSG_ID.MISSION_ACK, new MAVLink.mavlink_mission_ack_t(service._targetSystemId, service._targetComponentId, 0, missionType));
            }

            internal void OnMessage(MAVLink.MAVLinkMessage pkt)
            {
                try
                {
                    if (pkt.msgid == 44)
                    {
                        MAVLink.mavlink_mission_count_t countMsg = (MAVLink.mavlink_mission_count_t)pkt.data;
                        // The expected < 0 check means a second count message cannot reset a
                        // download already in progress.
                        if (countMsg.mission_type == missionType && service.IsReplyFromTarget(pkt, countMsg.target_system, countMsg.target_component) && expected < 0)
                        {
                            expected = countMsg.count;
                            // A count of zero needs no items: the ack is sent and an empty list
                            // returned at once.
                            if (expected <= 0)
                            {
                                SendAck();
                                tcs.TrySetResult(new List<MissionItemData>());
                            }
                            else
                            {
                                progress?.Report((0, expected));
                                RequestItem(0);
                            }

                            advanced.Release();
                        }
                    }
                    else if (pkt.msgid == 73)
                    {
                        MAVLink.mavlink_mission_item_int_t item = (MAVLink.mavlink_mission_item_int_t)pkt.data;
                        if (item.mission_type != missionType)
                        {
                            return;
                        }

                        if (!service.IsReplyFromTarget(pkt, item.target_system, item.target_component))
                        {
                            return;
                        }

                        if (expected < 0)
                        {
                            return;
                        }

                        // Sequences at or beyond the announced count are dropped, so they can
                        // never land in byseq.
                        if (item.seq >= expected)
                        {
                            return;
                        }

                        // TryAdd keeps the first copy of a repeated sequence; x and y go through
                        // MissionIntToParam with the command, while z is stored as is.
                        byseq.TryAdd(item.seq, new MissionItemData
                        {
                            Seq = item.seq,
                            Command = item.command,
                            Frame = item.frame,
                            Param1 = item.param1,
                            Param2 = item.param2,
                            Param3 = item.param3,
                            Param4 = item.param4,
                            Lat = MissionIntToParam(item.command, item.x),
                            Lon = MissionIntToParam(item.command, item.y),
                            Alt = item.z,
                            Current = item.current,
                            Autocontinue = item.autocontinue
                        });
                        // Skips over every sequence already held; e.g. expected 4 with 0, 1 and 3
                        // stored, receiving 2 moves nextWanted from 2 to 4.
                        while (nextWanted < expected && byseq.ContainsKey(nextWanted))
                        {
                            nextWanted++;
                        }

                        // Progress counts items received, which can run ahead of nextWanted when
                        // items arrive out of order.
                        progress?.Report((byseq.Count, expected));
                        if (nextWanted >= expected)
                        {
                            SendAck();
                            tcs.TrySetResult(byseq.OrderBy((KeyValuePair<int, MissionItemData> k) => k.Key).Select((KeyValuePair<int, MissionItemData> k) => k.Value).ToList());
                        }
                        else
                        {
                            // Only one item is requested at a time, always the lowest missing
                            // sequence.
                            RequestItem(nextWanted);
                        }

                        advanced.Release();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
