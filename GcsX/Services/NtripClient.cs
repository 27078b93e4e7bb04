/*
 * Connects to an NTRIP caster over TCP, optionally inside TLS, and requests one mountpoint with
 * Basic credentials. The RTCM v3 stream goes through a per-source buffer that resyncs on the 0xD3
 * preamble, checks CRC-24Q, optionally filters by message type and injects each frame as MAVLink
 * fragments. A UDP listener feeds the same path from loopback or from one configured sender.
 * Vehicle telemetry keeps a last fix; while it is under 60 s old, it is sent to the caster as GGA
 * in the request and every 10 s after. StartAsync launches read, GGA and monitor tasks that share
 * one token, which Stop cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GcsX.Models;

namespace GcsX.Services
{
    /// <summary>
    /// NTRIP(v1) 캐스터 클라이언트 — RTCM 보정 스트림을 MAVLink(GPS_RTCM_DATA)로 변환해 드론에 주입합니다.
    /// </summary>
    public class NtripClient : IDisposable
    {
        /// <summary>
        /// Source of vehicle telemetry and connection events, and the sink for every RTCM fragment;
        /// subscribed in the constructor and unsubscribed in Dispose.
        /// </summary>
        private readonly MavLinkService _mavLinkService;

        private TcpClient? _tcpClient;
        /// <summary>
        /// The one stream used both for reading RTCM and for writing GGA; either the raw network
        /// stream or the TLS stream wrapping it, disposed by Stop.
        /// </summary>
        private Stream? _casterStream;
        /// <summary>
        /// Created only when forwarding is enabled at start; the read loop checks it for null
        /// before sending each chunk.
        /// </summary>
        private UdpClient? _udpForwarder;
        private UdpClient? _udpInputListener;

        /// <summary>
        /// One token per caster session, shared by the read, GGA and monitor tasks; Stop cancels
        /// and discards it so all three wind down together.
        /// </summary>
        private CancellationTokenSource? _connectionCts;
        /// <summary>
        /// Kept apart from the caster token so the UDP input listener can run or stop independently
        /// of the caster connection.
        /// </summary>
        private CancellationTokenSource? _udpInputCts;

        private bool _isConnected;
        /// <summary>
        /// Bits per second over the last measured window of at least one second; reset to zero by
        /// Stop, and by the monitor when data stops.
        /// </summary>
        private double _bps;
        private long _totalBytesReceived;
        /// <summary>
        /// Passed to the fragmenter and advanced only for frames that need more than one fragment;
        /// as a byte it wraps from 255 to 0.
        /// </summary>
        private byte _rtcmSequenceNumber;

        // 마지막 top-tier 위치 텔레메트리 — 서버로 보내는 GGA 생성에 사용
        private double _lastLat;
        private double _lastLon;
        private double _lastAlt;
        private int _lastSatellites;
        private int _lastGgaQuality = 1; // FixType 3 → GPS(1)
        private long _lastFixTicks;           // 마지막 유효 GPS_RAW 수신 틱
        private volatile bool _hasFix;         // 유효 fix 수신 여부(차량 연결 해제 시 초기화)
        /// <summary>
        /// Example: a fix stamped at tick 100000 is still used at tick 160000 (60000 ms later) but
        /// not at 160001.
        /// </summary>
        private const long FixStaleMs = 60000; // fix 신선도 임계

        // 송출(주입) 카운터 — 완성된 RTCM 프레임이 MAVLink로 나간 횟수와 바이트
        private long _lastDataTicks;
        /// <summary>
        /// Set to the start time by StartAsync, so a stall is measured from connect until the first
        /// successful injection.
        /// </summary>
        private long _lastInjectOkTicks;
        /// <summary>
        /// Volatile because it is written by the read or UDP task and read by the monitor task.
        /// </summary>
        private volatile bool _lastInjectFailed;
        private long _injectedBytes, _injectedFrames, _droppedBytes, _droppedFrames;

        // 건전성 진단 카운터 — 너무 커서 MAVLink로 보낼 수 없는 프레임과 필터로 걸러진 프레임을 누적한다.
        private long _oversizeFrames, _filteredFrames;
        /// <summary>
        /// Computed once per StartAsync from the mountpoint name and the NMEA-required set; only
        /// reported in the link status.
        /// </summary>
        private volatile bool _vrsMountpoint;
        /// <summary>
        /// Throttles the oversize warning to one event per 10 s while the counter still counts
        /// every frame.
        /// </summary>
        private DateTime _lastOversizeReport = DateTime.MinValue;

        // RTCM 메시지 타입 허용 필터 — 파싱 결과가 null이면 모두 통과.
        public string RtcmFilter
        {
            get => _rtcmFilterText;
            // A null assignment is stored as an empty string before parsing, so the getter never
            // returns null; each set replaces the parsed set.
            set { _rtcmFilterText = value ?? ""; _rtcmAllow = RtcmFilterParser.Parse(_rtcmFilterText); }
        }
        private string _rtcmFilterText = "";
        /// <summary>
        /// Null means no filtering; InjectRtcmFrame reads it for every frame.
        /// </summary>
        private HashSet<int>? _rtcmAllow;
        /// <summary>
        /// Mountpoints whose source-table entry demands NMEA; replaced as a whole by each
        /// successful FetchMountpointsAsync and empty until then.
        /// </summary>
        private HashSet<string> _nmeaMountpoints = new HashSet<string>();

        // ---- Managed Events ----
        public event Action<bool>? ConnectionStateChanged;
        public event Action<double>? BpsReceived;
        public event Action<long>? TotalBytesChanged;
        public event Action<string>? ErrorOccurred;
        public event Action<List<string>>? MountpointsReceived;
        public event Action<NtripLinkStatus>? LinkStatusChanged;
        // ------------------------

        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // The event fires only on a real change, so repeated Stop calls do not raise
                // duplicate disconnect notifications.
                if (_isConnected != value)
                {
                    _isConnected = value;
                    ConnectionStateChanged?.Invoke(value);
                }
            }
        }

        public NtripClient(MavLinkService mavLinkService)
        {
            _mavLinkService = mavLinkService;
            // Subscribing here means fixes are collected even before StartAsync, so the very first
            // request can already carry a GGA.
            _mavLinkService.TelemetryReceived += OnTelemetryReceived;
            _mavLinkService.ConnectionStateChanged += OnVehicleConnectionChanged;
        }

        private void OnTelemetryReceived(TelemetryData t)
        {
            // Telemetry without GPS raw data is ignored entirely and leaves the cached fix
            // untouched.
            if (!t.HasGpsRaw) return;
            // 유효 fix를 받으면 갱신.
            if (t.Gps1FixType >= 3 && (t.Latitude != 0 || t.Longitude != 0))
            {
                // Requires a 3D fix or better and a position not at 0,0; a weaker fix does not
                // clear the old one, which simply ages out after FixStaleMs.
                _lastLat = t.Latitude;
                _lastLon = t.Longitude;
                _lastAlt = t.AltitudeM;
                _lastSatellites = t.Gps1Satellites;
                _lastGgaQuality = NtripGga.QualityFromFixType(t.Gps1FixType);
                // Monotonic tick count, so wall-clock changes do not affect freshness checks.
                _lastFixTicks = Environment.TickCount64;
                _hasFix = true;
            }
        }

        private void OnVehicleConnectionChanged(bool connected)
        {
            // 차량 연결 해제 시 이전 fix 폐기(새 fix를 받을 때까지 GGA 송출 안 함).
            if (!connected) ClearFix();
        }

        /// <summary>
        /// Clearing the flag and zeroing the tick count both make TryGetFreshFix return false; the
        /// old coordinates stay in place but go unused while it is false.
        /// </summary>
        private void ClearFix() { _hasFix = false; _lastFixTicks = 0; _lastSatellites = 0; }

        // 마지막 fix를 GGA/진단용으로 반환. FixStaleMs 이내에 받은 fix일 때만 true.
        private bool TryGetFreshFix(out double lat, out double lon, out double alt, out int quality, out int sats)
        {
            // The out values are always filled from the cache, even when the method returns false,
            // so callers must check the result before using them.
            lat = _lastLat; lon = _lastLon; alt = _lastAlt; quality = _lastGgaQuality; sats = _lastSatellites;
            long lft = _lastFixTicks;
            // A zero tick count is treated as no fix at all.
            return _hasFix && lft != 0 && Environment.TickCount64 - lft <= FixStaleMs;
        }

        /// <summary>NTRIP 캐스터에 접속하고 RTCM 보정 스트림을 드론으로 라우팅합니다.</summary>
        public async Task StartAsync(AppConfig config)
        {
            // Tears down any previous session, including its tasks and the caster assembly buffer,
            // before the counters are reset for the new one.
            Stop();

            _totalBytesReceived = 0;
            TotalBytesChanged?.Invoke(0);
            // Per-session counters restart at zero; the UDP listener and its assembly buffer are
            // left running.
            _injectedBytes = _injectedFrames = _droppedBytes = _droppedFrames = 0;
            _oversizeFrames = _filteredFrames = _rtcmDroppedFrames = 0;
            // Setting both ticks to now gives a fresh session a grace period before the monitor
            // reports silence or a stall.
            _lastInjectFailed = false; _lastDataTicks = _lastInjectOkTicks = Environment.TickCount64;
            // Re-parses the configured filter on each start, so filter changes apply at the next
            // connect.
            RtcmFilter = config.NtripRtcmFilter ?? "";
            // Example: a mountpoint named 'CITY_VRS3' is flagged by name even when no source table
            // was fetched; one marked NMEA-required in the last fetched table is flagged whatever
            // its name.
            _vrsMountpoint = _nmeaMountpoints.Contains(config.NtripMountpoint ?? "") || (config.NtripMountpoint ?? "").Contains("VRS", StringComparison.OrdinalIgnoreCase);
            _connectionCts = new CancellationTokenSource();
            var token = _connectionCts.Token;

            try
            {
                // The forwarder exists only for this session; Stop disposes it.
                if (config.NtripForwardEnabled)
                    _udpForwarder = new UdpClient();

                _tcpClient = new TcpClient();
                // The session token lets Stop abort a connect that is still pending.
                await _tcpClient.ConnectAsync(config.NtripHost, config.NtripPort, token).ConfigureAwait(false);
                // With TLS the handshake completes before anything is written, so the request and
                // credentials go only over the encrypted stream when TLS is chosen.
                Stream stream = config.NtripUseTls
                    ? await AuthenticateTlsAsync(_tcpClient.GetStream(), config.NtripHost, token).ConfigureAwait(false)
                    : _tcpClient.GetStream();
                _casterStream = stream;

                // User name and password are trimmed before encoding; the Basic value is Base64 of
                // 'user:pass', for example 'a:b' becomes 'YTpi'.
                string user = (config.NtripUsername ?? "").Trim();
                string pass = (config.NtripPassword ?? "").Trim();
                string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + pass));
                var request = new StringBuilder();
                // The mountpoint is inserted as given, without URL escaping.
                request.Append($"GET /{config.NtripMountpoint} HTTP/1.0\r\n");
                request.Append($"Host: {config.NtripHost}\r\n");
                request.Append("User-Agent: NTRIP GcsXClient/1.0\r\n");
                request.Append($"Authorization: Basic {credentials}\r\n");

                // A GGA sentence is placed after the headers only when a fresh fix exists; without
                // one the request carries no position.
                if (TryGetFreshFix(out var hLat, out var hLon, out var hAlt, out var hQuality, out var hSats))
                    request.Append(NtripGga.Build(hLat, hLon, hAlt, hQuality, hSats, DateTime.UtcNow));

                // The empty line ends the request headers.
                request.Append("\r\n");
                byte[] reqBytes = Encoding.ASCII.GetBytes(request.ToString());
                await stream.WriteAsync(reqBytes, 0, reqBytes.Length, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);

                // Up to 4096 bytes are collected for the response header; if the terminator never
                // arrives, the status check below runs on whatever was read.
                byte[] buffer = new byte[4096];
                int totalHeaderBytes = 0;
                string header = "";
                // 한 바이트씩 읽어 "\r\n\r\n" 경계까지 정확히 소비 — 경계 뒤의 바이트를 헤더로 읽어 버리지 않도록
                // 읽기 루프는 헤더 직후의 RTCM 데이터부터 처리한다.
                while (totalHeaderBytes < buffer.Length)
                {
                    // Reading one byte at a time leaves any RTCM bytes that follow the header in
                    // the stream for ReadLoopAsync.
                    int read = await stream.ReadAsync(buffer, totalHeaderBytes, 1, token).ConfigureAwait(false);
                    if (read == 0) break; // connection closed before final \r\n
                    totalHeaderBytes++;
                    // The header string is rebuilt after each byte, bounded by the 4096-byte
                    // buffer.
                    header = Encoding.ASCII.GetString(buffer, 0, totalHeaderBytes);
                    if (header.EndsWith("\r\n\r\n")) break;
                }

                // Accepts the NTRIP v1 'ICY 200 OK' reply as well as HTTP 200 status lines;
                // anything else, including an empty header from a closed connection, throws.
                if (!header.Contains("ICY 200 OK") && !header.Contains("HTTP/1.1 200 OK") && !header.Contains("HTTP/1.0 200 OK"))
                {
                    // Only the first 250 characters are shown, with line endings normalised for
                    // the platform.
                    string cleanHeader = header.Length > 250 ? header.Substring(0, 250) + "..." : header;
                    cleanHeader = cleanHeader.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
                    throw new Exception("Caster connection failed. Server returned:" + Environment.NewLine + cleanHeader.Trim());
                }

                // Set only after a successful reply; the three background tasks started below
                // share the session token and the stream.
                IsConnected = true;

                // 캐스터 → 드론 읽기 루프 시작
                _ = Task.Run(() => ReadLoopAsync(stream, config, token), token);

                // 드론에서 받은 fix로 캐스터에 GGA 피드백 보내기 (VRS/가상기준국 보정 경로용, 10초 간격)
                _ = Task.Run(() => SendGgaFeedbackLoopAsync(stream, token), token);

                // 1초마다 UI/진단 상태 갱신.
                _ = Task.Run(() => MonitorLoopAsync(token), token);
            }
            catch (System.Exception ex)
            {
                // Any failure during connect, TLS or the header exchange is reported once and then
                // cleaned up through Stop.
                ErrorOccurred?.Invoke(ex.Message);
                Stop();
            }
        }

        /// <summary>평문 스트림 위에 TLS를 협상합니다. TLS 캐스터(포트 2102 등) 연결 시 사용합니다.</summary>
        private static async Task<SslStream> AuthenticateTlsAsync(Stream inner, string host, CancellationToken token)
        {
            // With leaveInnerStreamOpen false, disposing the SSL stream also disposes the network
            // stream under it.
            var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
            try
            {
                // Certificate validation uses the default checks against the host name; no custom
                // callback is supplied.
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host
                },
                    token).ConfigureAwait(false);
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                // On a certificate failure the stream is disposed and a message asks the user to
                // check host, port and certificate.
                await ssl.DisposeAsync().ConfigureAwait(false);
                throw new System.Exception($"TLS 연결 실패 — '{host}'의 인증서를 검증할 수 없습니다: {ex.Message}{Environment.NewLine}암호화 없이 연결하지 않았습니다. 호스트 이름과 포트(TLS 캐스터는 보통 2102), 인증서를 확인하세요.");
            }
            catch
            {
                // Any other failure, including cancellation, disposes the stream and rethrows
                // unchanged.
                await ssl.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            return ssl;
        }

        /// <summary>NTRIP 연결을 중지하고 UDP 포워더를 해제합니다.</summary>
        public void Stop()
        {
            // Cancelling first lets the background tasks observe the token before the stream under
            // them is disposed.
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            _connectionCts = null;

            // Each disposal is wrapped so a failure on one resource does not stop the rest from
            // being released.
            try { _casterStream?.Dispose(); } catch { }
            _casterStream = null;
            try { _tcpClient?.Close(); } catch { }
            try { _tcpClient?.Dispose(); } catch { }
            _tcpClient = null;

            try { _udpForwarder?.Close(); } catch { }
            try { _udpForwarder?.Dispose(); } catch { }
            _udpForwarder = null;

            // Clears only the caster assembly buffer, so a partial frame from this session cannot
            // join bytes from the next.
            ResetRtcmAssembly();
            IsConnected = false;
            _bps = 0;
            // Listeners see a zero rate immediately instead of waiting for the monitor.
            BpsReceived?.Invoke(0);
        }

        /// <summary>캐스터에서 사용 가능한 마운트포인트(STR;) 목록을 가져옵니다.</summary>
        public async Task FetchMountpointsAsync(string host, int port, string username, string password, bool useTls)
        {
            try
            {
                // A one-off connection, independent of the streaming session and without a
                // cancellation token.
                using var client = new TcpClient();
                await client.ConnectAsync(host, port).ConfigureAwait(false);
                Stream stream = useTls
                    ? await AuthenticateTlsAsync(client.GetStream(), host, CancellationToken.None).ConfigureAwait(false)
                    : client.GetStream();
                using (stream)
                {
                    // Credentials are encoded as given, without the trimming StartAsync applies.
                    string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
                    var request = new StringBuilder();
                    request.Append($"GET / HTTP/1.1\r\n");
                    request.Append($"Host: {host}\r\n");
                    request.Append("User-Agent: NTRIP GcsXClient/1.0\r\n");
                    request.Append("Accept: */*\r\n");
                    request.Append("Connection: close\r\n");
                    request.Append($"Authorization: Basic {credentials}\r\n\r\n");
                    byte[] bytes = Encoding.ASCII.GetBytes(request.ToString());
                    await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    await stream.FlushAsync().ConfigureAwait(false);

                    using var reader = new StreamReader(stream, Encoding.ASCII);
                    // Reads until the server ends the stream, which the Connection: close header
                    // requests.
                    string response = await reader.ReadToEndAsync().ConfigureAwait(false);

                    var mountpointsList = new List<string>();
                    var nmeaSet = new HashSet<string>();
                    // Both CRLF and bare LF line endings are accepted, and blank lines are
                    // skipped.
                    string[] lines = response.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string rawLine in lines)
                    {
                        if (rawLine.StartsWith("STR;"))
                        {
                            // Example: 'STR;MP1;...' yields 'MP1' as the name; index 11 is the
                            // twelfth semicolon-separated field, counting 'STR' as index 0.
                            string[] parts = rawLine.Split(';');
                            if (parts.Length > 1)
                            {
                                mountpointsList.Add(parts[1]);
                                // STR 필드[11] = "NMEA 필요" 플래그(0=아니오/1=예). 1인 마운트포인트만 GGA가 필요하다
                                if (parts.Length > 11 && parts[11].Trim() == "1") nmeaSet.Add(parts[1]);
                            }
                        }
                    }
                    // The new set replaces the old one, so the VRS flag computed at the next
                    // StartAsync follows the latest fetch.
                    _nmeaMountpoints = nmeaSet;
                    MountpointsReceived?.Invoke(mountpointsList);
                }
            }
            catch (System.Exception ex)
            {
                // Errors are reported through the event instead of being thrown, so callers
                // awaiting this task do not see them.
                ErrorOccurred?.Invoke("Failed to fetch mountpoints: " + ex.Message);
            }
        }

        /// <summary>캐스터 스트림을 읽고 MAVLink RTCM으로 변환해 드론에 주입합니다.</summary>
        private async Task ReadLoopAsync(Stream stream, AppConfig config, CancellationToken token)
        {
            // Chunks of up to 8192 bytes are read; RTCM frame boundaries do not follow these
            // chunks, which is why the assembly buffer exists.
            byte[] readBuffer = new byte[8192];
            long bytesInLastSec = 0;
            var lastBpsTime = DateTime.UtcNow;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    int bytesRead = await stream.ReadAsync(readBuffer, 0, readBuffer.Length, token).ConfigureAwait(false);
                    // A zero-byte read means the caster closed the stream; throwing routes it to
                    // the catch below, which stops the session.
                    if (bytesRead == 0)
                        throw new System.Exception("Connection closed by Caster.");
                    // Read by the monitor to detect a silent caster.
                    _lastDataTicks = Environment.TickCount64;

                    _totalBytesReceived += bytesRead;
                    bytesInLastSec += bytesRead;
                    TotalBytesChanged?.Invoke(_totalBytesReceived);

                    var now = DateTime.UtcNow;
                    double elapsedSec = (now - lastBpsTime).TotalSeconds;
                    // Example: 3000 bytes over 1.5 s gives 3000 × 8 / 1.5 = 16000 bps; the window
                    // closes only when data arrives, so a silent link is zeroed by the monitor
                    // instead.
                    if (elapsedSec >= 1.0)
                    {
                        _bps = (bytesInLastSec * 8.0) / elapsedSec;
                        BpsReceived?.Invoke(_bps);
                        bytesInLastSec = 0;
                        lastBpsTime = now;
                    }

                    // Copying trims the chunk to its exact length, so injection and forwarding
                    // receive only the bytes just read.
                    byte[] rawData = new byte[bytesRead];
                    Array.Copy(readBuffer, rawData, bytesRead);
                    // The assembly path may emit zero, one or several frames for each chunk.
                    InjectRtcmToDrone(rawData);

                    // UDP 포워딩
                    if (config.NtripForwardEnabled && _udpForwarder != null)
                    {
                        try
                        {
                            // Forwards the chunk exactly as received, independent of CRC checks or
                            // the message filter.
                            await _udpForwarder.SendAsync(rawData, rawData.Length, config.NtripForwardHost, config.NtripForwardPort).ConfigureAwait(false);
                        }
                        catch (System.Exception)
                        {
                            // 매 캐스터 청크마다 호출되므로 오류 이벤트를 발생시키면 UI/로그 홍수가 발생 — 포워딩 실패는 조용히 무시
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A cancelled token means Stop already ran, so errors caused by the disposal are
                // not reported.
                if (!token.IsCancellationRequested)
                {
                    // Stop runs before the event, so handlers see the disconnected state.
                    Stop();
                    ErrorOccurred?.Invoke("Read loop error: " + ex.Message);
                }
            }
        }

        // GPS_RTCM_DATA 조각 하나당 최대 페이로드 180B, 최대 4조각.
        private const int RtcmFragmentSize = 180;

        // 조각화 가능한 최대 프레임 크기와 조립 대기 버퍼 상한.
        private const int RtcmMaxFragments = 4;
        /// <summary>
        /// Frames above this size cannot be carried in four fragments and are dropped in
        /// InjectRtcmFrame.
        /// </summary>
        private const int RtcmMaxFrameBytes = RtcmFragmentSize * RtcmMaxFragments; // 720
        private const int RtcmMaxWireFrame = 3 + 1023 + 3; // 프리앰블 3 + 최대 페이로드 + CRC24Q = 1029바이트
        private const int RtcmMaxPendingBytes = RtcmMaxWireFrame * 2; // 2058바이트

        // ---- CRC-24Q 검증 / RTCM 프레임 정합화 ----

        // 진단 카운터(정합화/검증에서 드롭한 프레임)
        private long _rtcmDroppedFrames;
        /// <summary>
        /// Shared by caster and UDP drops, so one report covers both sources within a 5 s window.
        /// </summary>
        private DateTime _lastRtcmDropReport = DateTime.MinValue;

        // 연결별(캐스터 TCP / UDP 입력) 누적 버퍼 — 프레임은 분할 도착할 수 있으므로 바이트를 이어 붙인 뒤 완성된 프레임만 인출.
        private readonly List<byte> _rtcmAssemblyTcp = new List<byte>();
        /// <summary>
        /// Each source has its own buffer, so bytes from the caster and the UDP input are never
        /// joined into one frame.
        /// </summary>
        private readonly List<byte> _rtcmAssemblyUdp = new List<byte>();
        /// <summary>
        /// One lock guards both buffers because the caster read task and the UDP task call
        /// InjectRtcmToDrone concurrently; it also serialises fragment injection and the sequence
        /// counter.
        /// </summary>
        private readonly object _rtcmAssemblyLock = new object();

        /// <summary>
        /// Null means only loopback senders are accepted.
        /// </summary>
        private IPAddress? _udpInputAllowedSource;
        private DateTime _lastUdpSourceRejectReport = DateTime.MinValue;

        private static readonly uint[] Crc24QTable = BuildCrc24QTable();

        // CRC-24Q 조회 테이블(다항식 0x1864CFB).
        private static uint[] BuildCrc24QTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                // Processes the byte MSB first from the top of the 24-bit register.
                uint crc = i << 16;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc <<= 1;
                    // Bit 24 set after the shift means the polynomial is XORed in, keeping the
                    // register 24 bits wide.
                    if ((crc & 0x1000000) != 0) crc ^= 0x1864CFB;
                }
                table[i] = crc & 0xFFFFFF;
            }
            return table;
        }

        private static uint ComputeCrc24Q(byte[] data, int offset, int count)
        {
            // Initial value zero and no final XOR; the result is compared with the three CRC bytes
            // at the end of the frame.
            uint crc = 0;
            // Each step shifts the register by one byte and indexes the table by its top 8 bits
            // combined with the next data byte.
            for (int i = 0; i < count; i++)
                crc = ((crc << 8) & 0xFFFFFF) ^ Crc24QTable[((crc >> 16) ^ data[offset + i]) & 0xFF];
            return crc;
        }

        // 정합화/검증에서 드롭한 프레임을 집계한다(보고는 5초로 묶음).
        private void ReportRtcmDrop(bool fromUdp)
        {
            // Every drop is counted; only the event is throttled.
            _rtcmDroppedFrames++;
            var now = DateTime.UtcNow;
            // Example: drops at 0 s, 2 s and 6 s raise events at 0 s and 6 s, the second showing a
            // total of three.
            if ((now - _lastRtcmDropReport).TotalSeconds < 5.0) return;
            _lastRtcmDropReport = now;
            string where = fromUdp ? "UDP 입력" : "캐스터";
            ErrorOccurred?.Invoke($"RTCM CRC 불일치 — {where}에서 받은 손상/위조 프레임 {_rtcmDroppedFrames}개를 폐기했습니다.");
        }

        // 받은 바이트를 누적 버퍼(TCP/UDP)에 이어 붙이고, 0xD3 동기로 프레임을 맞춰 CRC-24Q가 맞는 프레임만 주입한다.
        private void ResetRtcmAssembly(bool udp = false) { lock (_rtcmAssemblyLock) { (udp ? _rtcmAssemblyUdp : _rtcmAssemblyTcp).Clear(); } }
        /// <summary>
        /// Each call appends to the selected buffer, then drains as many complete frames as it
        /// holds; a trailing partial frame waits for the next call.
        /// </summary>
        private void InjectRtcmToDrone(byte[] data, bool fromUdp = false)
        {
            if (data == null || data.Length == 0) return;
            lock (_rtcmAssemblyLock)
            {
                var acc = fromUdp ? _rtcmAssemblyUdp : _rtcmAssemblyTcp;
                acc.AddRange(data);
                while (true)
                {
                    int start = acc.IndexOf(0xD3);
                    // No preamble anywhere means none of the buffered bytes can start a frame, so
                    // all are discarded.
                    if (start < 0) { acc.Clear(); break; }
                    if (start > 0) acc.RemoveRange(0, start);
                    // Three bytes are needed to read the length field.
                    if (acc.Count < 3) break;

                    // 예약 비트가 0이 아니면 잘못된 동기 — 한 바이트 건너뛰고 다시 탐색.
                    if ((acc[1] & 0xFC) != 0) { acc.RemoveRange(0, 1); continue; }
                    // The length is the low 2 bits of byte 1 followed by all of byte 2. Example:
                    // D3 00 13 gives 0x013 = 19 payload bytes.
                    int payloadLen = ((acc[1] & 0x03) << 8) | acc[2];
                    // A zero length is treated as a false preamble.
                    if (payloadLen == 0) { acc.RemoveRange(0, 1); continue; }

                    // Three header bytes plus the payload plus three CRC bytes; the 19-byte
                    // example needs 25 bytes.
                    int frameLen = payloadLen + 6;
                    // Incomplete frame: keep it and wait for more data.
                    if (acc.Count < frameLen) break;

                    uint expectedCrc = ((uint)acc[frameLen - 3] << 16) | ((uint)acc[frameLen - 2] << 8) | acc[frameLen - 1];
                    byte[] frame = acc.GetRange(0, frameLen).ToArray();
                    // The CRC covers the header and the payload, everything except the last three
                    // bytes.
                    if (ComputeCrc24Q(frame, 0, frameLen - 3) != expectedCrc)
                    {
                        // On a mismatch only the preamble byte is dropped, so a genuine frame that
                        // begins inside the rejected span is still found on the next pass.
                        acc.RemoveRange(0, 1);
                        ReportRtcmDrop(fromUdp);
                    }
                    else
                    {
                        // Removed before injection, so the buffer always starts after the last
                        // accepted frame.
                        acc.RemoveRange(0, frameLen);
                        InjectRtcmFrame(frame);
                    }
                }
                if (acc.Count > RtcmMaxPendingBytes) acc.Clear(); // 완성할 수 없는 과대 헤더 방지 상한.
            }
        }

        // 검증된 RTCM v3 프레임 하나를 GPS_RTCM_DATA 조각으로 나눠 드론에 주입.
        private void InjectRtcmFrame(byte[] frame)
        {
            // RTCM 필터: 활성화 시 허용된 메시지 타입만 전달.
            if (_rtcmAllow != null && frame.Length >= 5)
            {
                // The message type is the first 12 bits of the payload. Example: payload bytes 3E
                // D0 give (0x3E << 4) | 0xD = 1005.
                int msgType = (frame[3] << 4) | (frame[4] >> 4);
                // Filtered frames are counted but not treated as dropped.
                if (!_rtcmAllow.Contains(msgType)) { _filteredFrames++; return; }
            }

            // 720B 초과 프레임은 조각화할 수 없어 null 반환 → 버림+진단.
            var fragments = RtcmFragmenter.Fragment(frame, _rtcmSequenceNumber);
            if (fragments == null)
            {
                // An oversize frame counts both as oversize and as dropped, with its full length
                // added to the dropped bytes.
                _oversizeFrames++; _droppedFrames++; _droppedBytes += frame.Length;
                var now = DateTime.UtcNow;
                if ((now - _lastOversizeReport).TotalSeconds >= 10.0)
                {
                    _lastOversizeReport = now;
                    ErrorOccurred?.Invoke($"RTCM 프레임이 너무 큽니다({frame.Length}B > {RtcmMaxFrameBytes}B, 누적 {_oversizeFrames}개 폐기). " +
                        $"MAVLink로는 전달할 수 없습니다 — 베이스/마운트포인트의 위성군 수를 줄이거나 MSM7 대신 MSM4를 사용하세요.");
                }
                return;
            }
            // A single-fragment frame leaves the sequence number unchanged.
            if (fragments.Count > 1) _rtcmSequenceNumber++;

            bool ok = true;
            foreach (var f in fragments)
            {
                // Every fragment is sent even after one fails; the frame counts as injected only
                // if all of them succeed.
                ok &= _mavLinkService.InjectGpsRtcmData(f.Flags, f.Len, f.Data);
            }

            if (ok)
            {
                // Success clears the failure flag and refreshes the stall timer, so one good frame
                // ends a stalled state.
                _injectedFrames++;
                _injectedBytes += frame.Length;
                _lastInjectOkTicks = Environment.TickCount64;
                _lastInjectFailed = false;
            }
            else
            {
                _droppedFrames++;
                _droppedBytes += frame.Length;
                // This flag and the last success time together decide the monitor's stalled
                // status.
                _lastInjectFailed = true;
            }
        }

        // 1초마다 상태 브로드캐스트 — 수신 끊김·주입 실패·fix 유무 + 누적 카운터.
        private async Task MonitorLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The first status is published one second after start, then once a second.
                    await Task.Delay(1000, token).ConfigureAwait(false);
                    long now = Environment.TickCount64;
                    double secSinceData = (now - _lastDataTicks) / 1000.0;
                    // The rate is zeroed only when it is not already zero, so listeners are not
                    // notified every second of a silence.
                    if (secSinceData >= NtripLinkPolicy.NoDataSeconds && _bps != 0)
                    {
                        _bps = 0;
                        BpsReceived?.Invoke(0);
                    }

                    // Example: if injection last succeeded 4 s ago and the latest attempt failed,
                    // stalled is true when InjectFailSeconds is 4 or less.
                    bool stalled = _lastInjectFailed && (now - _lastInjectOkTicks) / 1000.0 >= NtripLinkPolicy.InjectFailSeconds;
                    // A stale or missing fix is reported as noFix.
                    bool noFix = !TryGetFreshFix(out _, out _, out _, out _, out _);
                    LinkStatusChanged?.Invoke(new NtripLinkStatus(_injectedBytes, _injectedFrames, _droppedBytes, _droppedFrames, _oversizeFrames, _filteredFrames, secSinceData, stalled, noFix, _vrsMountpoint));
                }
            }
            catch (OperationCanceledException)
            {
                // Stop()으로 연결 종료
            }
            catch (System.Exception)
            {
                // 캐스터 스트림의 정상 종료는 재연결 담당 주체에 맡김
            }
        }

        // 10초마다 최신 fix로 GGA 송출(VRS 가상 기준국 피드백 용도).
        private async Task SendGgaFeedbackLoopAsync(Stream stream, CancellationToken token)
        {
            // Zero means nothing has been sent yet, so the first fresh fix goes out on the next
            // poll without waiting.
            long lastSent = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    long now = Environment.TickCount64;

                    // 신선한 fix가 있을 때만 송출.
                    if (TryGetFreshFix(out double gLat, out double gLon, out double gAlt, out int gQuality, out int gSats)
                        && (lastSent == 0 || now - lastSent >= 10000))
                    {
                        // Example: polling is once a second; after a send at 0 s, the next goes
                        // out at the first poll at or after 10 s that has a fresh fix.
                        string gga = NtripGga.Build(gLat, gLon, gAlt, gQuality, gSats, DateTime.UtcNow);
                        byte[] bytes = Encoding.ASCII.GetBytes(gga);
                        await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
                        await stream.FlushAsync(token).ConfigureAwait(false);
                        lastSent = now;
                    }
                }
                catch (System.Exception)
                {
                    // 스트림 종료 — 읽기 루프의 재연결 로직으로 처리, 피드백 루프는 폴링만
                }
                // The delay sits outside the try, so cancellation ends the loop by throwing from
                // here.
                await Task.Delay(1000, token).ConfigureAwait(false);
            }
        }

        /// <summary>Start 직전에 설정 — 비어 있지 않으면 이 송신자 IP에서만 UDP RTCM을 수락합니다(예: GPS 수신기).
        /// 비어 있으면 루프백 송신자만 수락합니다.</summary>
        public string? UdpInputAllowedSource { get; set; }

        /// <summary>외부 UDP RTCM 입력(예: 현장 GPS 수신기 보정 데이터)을 수신하는 리스너를 시작합니다.
        /// 설정의 UdpInputAllowedSource가 비어 있으면 루프백만 수락합니다(외부 수신기를 받으려면
        /// 송신자 IP를 설정).</summary>
        public void StartUdpInputListener(int port)
        {
            // Uses the property value at the moment of the call; later changes take effect only
            // when the listener is restarted.
            StartUdpInputListener(port, UdpInputAllowedSource);
        }

        public void StartUdpInputListener(int port, string? allowedSource)
        {
            // Restarting replaces the previous listener, its token and the UDP assembly buffer.
            StopUdpInputListener();
            _udpInputCts = new CancellationTokenSource();
            var token = _udpInputCts.Token;

            _udpInputAllowedSource = null;
            // A blank value keeps null and loopback-only mode; an unparseable one also falls back
            // to loopback and raises an error.
            if (!string.IsNullOrWhiteSpace(allowedSource) && !IPAddress.TryParse(allowedSource.Trim(), out _udpInputAllowedSource))
            {
                _udpInputAllowedSource = null;
                ErrorOccurred?.Invoke($"UDP RTCM 허용 송신자 주소가 올바르지 않습니다: '{allowedSource}'. 루프백만 허용합니다.");
            }

            try
            {
                // Binding to all interfaces happens only for an explicit non-loopback sender;
                // otherwise the socket receives only on the loopback address.
                var listenEp = _udpInputAllowedSource != null && !IPAddress.IsLoopback(_udpInputAllowedSource)
                    ? new IPEndPoint(IPAddress.Any, port) // 외부 송신자 지정 → 모든 인터페이스에서 수신
                    : new IPEndPoint(IPAddress.Loopback, port); // 기본: 로컬 전용
                // Binding can fail, for example when the port is in use; the error is reported
                // through the event.
                _udpInputListener = new UdpClient(listenEp);
                _ = Task.Run(() => UdpInputLoopAsync(token), token);
            }
            catch (System.Exception ex)
            {
                ErrorOccurred?.Invoke("Failed to start UDP RTCM Input: " + ex.Message);
            }
        }

        /// <summary>외부 UDP RTCM 입력 리스너를 중지합니다.</summary>
        public void StopUdpInputListener()
        {
            // Cancellation ends ReceiveAsync in the loop, and disposing the client releases the
            // port.
            _udpInputCts?.Cancel();
            _udpInputCts?.Dispose();
            _udpInputCts = null;

            try { _udpInputListener?.Close(); } catch { }
            try { _udpInputListener?.Dispose(); } catch { }
            _udpInputListener = null;
            // Clearing the allowed sender means a restart without a source falls back to loopback
            // only.
            _udpInputAllowedSource = null;
            ResetRtcmAssembly(udp: true);
        }

        /// <summary>로컬 UDP 입력(루프백 또는 허용 송신자)에서 RTCM 프레임을 수신하여 드론으로 주입합니다.</summary>
        private async Task UdpInputLoopAsync(CancellationToken token)
        {
            try
            {
                // The null check ends the loop once StopUdpInputListener clears the listener
                // field.
                while (!token.IsCancellationRequested && _udpInputListener != null)
                {
                    // Each datagram is appended to the UDP assembly buffer, so a frame split
                    // across datagrams is still reassembled.
                    var result = await _udpInputListener.ReceiveAsync(token).ConfigureAwait(false);

                    // 송신자 게이트: 허용된 송신자의 데이터만 주입
                    if (!IsAllowedUdpSource(result.RemoteEndPoint))
                    {
                        var nowR = DateTime.UtcNow;
                        // Rejections are reported at most once every 5 s; rejected datagrams never
                        // reach the assembly buffer.
                        if ((nowR - _lastUdpSourceRejectReport).TotalSeconds >= 5.0)
                        {
                            _lastUdpSourceRejectReport = nowR;
                            ErrorOccurred?.Invoke($"허용되지 않은 송신자({result.RemoteEndPoint.Address})의 UDP RTCM을 차단했습니다.");
                        }
                        continue;
                    }

                    // 정합화/CRC-24Q 검증 후 주입
                    if (result.Buffer != null && result.Buffer.Length > 0)
                    {
                        InjectRtcmToDrone(result.Buffer, fromUdp: true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors after StopUdpInputListener come from the cancellation and are not
                // reported.
                if (!token.IsCancellationRequested)
                    ErrorOccurred?.Invoke("UDP RTCM Input loop error: " + ex.Message);
            }
        }

        /// <summary>UDP RTCM 송신자 게이트: 설정된 수신기 IP만, 설정되지 않은 경우 루프백만 수락합니다. IPv4 매핑 IPv6 송신자는 먼저 언매핑합니다.</summary>
        private bool IsAllowedUdpSource(IPEndPoint remote)
        {
            // With an explicit sender, the address must match exactly; the port is not checked.
            if (_udpInputAllowedSource != null)
                return remote.Address.Equals(_udpInputAllowedSource);

            // 설정된 IP 없음 — 로컬(루프백) 송신자만 허용. IPv4 매핑 IPv6 루프백은 먼저 언매핑합니다.
            var a = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
            return IPAddress.IsLoopback(a);
        }

        // ---------------------------------------------------------
        // Disposable
        // ---------------------------------------------------------

        public void Dispose()
        {
            // Unsubscribing first keeps telemetry and vehicle events from reaching this instance
            // after it is disposed.
            _mavLinkService.TelemetryReceived -= OnTelemetryReceived;
            _mavLinkService.ConnectionStateChanged -= OnVehicleConnectionChanged;
            Stop();
            // The UDP listener has its own lifetime, so it is stopped separately from the caster
            // session.
            StopUdpInputListener();
        }
    }
}
