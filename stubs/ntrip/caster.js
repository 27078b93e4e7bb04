// Stand-in for an NTRIP v1 caster (the correction service the program's NTRIP / RTK card connects to), on
// 127.0.0.1. Plain Node.js, no packages.
//   GET /        SOURCETABLE 200 OK with two mount points: BASE (a base station at --station) and VRS
//                (NMEA flag 1: the client must send its GGA; the virtual station sits at the last GGA position).
//   GET /<mount> with Basic auth --user:--password: ICY 200 OK, then each second two RTCM3 frames (0xD3,
//                10-bit length, payload, CRC-24Q): 1005 (the station's ECEF position) and 1013 (system
//                parameters: MJD and UTC second of day of now, leap seconds, the messages sent). VRS sends
//                nothing until a GGA has come. Wrong or missing credentials get 401, an unknown mount 404.
// GGA sentences the client sends (in the request or later on the stream) are printed.
//
//   node caster.js [--port 2101] [--user gcsx] [--password rtk] [--station lat,lon,height]
//
//   --station  base station position: latitude, longitude (degrees), height above the WGS84 ellipsoid (m)
'use strict';
const net = require('net');

const opts = { port: 2101, user: 'gcsx', password: 'rtk', station: [-35.3632, 149.1652, 584] };
for (let i = 2; i < process.argv.length; i += 2) {
  const a = process.argv[i], v = process.argv[i + 1];
  if (a === '--port') opts.port = Number(v);
  else if (a === '--user') opts.user = v;
  else if (a === '--password') opts.password = v;
  else if (a === '--station') opts.station = v.split(',').map(Number);
  else throw new Error(`unknown option ${a} (see the top of caster.js)`);
}
if (opts.station.length !== 3 || opts.station.some((x) => !Number.isFinite(x))) throw new Error('--station needs lat,lon,height');

const MOUNTS = {
  BASE: { id: 1, nmea: 0, solution: 0, name: 'Stand-in base station' },
  VRS: { id: 2, nmea: 1, solution: 1, name: 'Stand-in virtual reference station' },
};
const LEAP_SECONDS = 18; // GPS - UTC since 2017

// ---------------------------------------------------------------- RTCM3
class Bits {
  constructor() { this.bits = []; }
  // Unsigned or two's-complement signed value in n bits, most significant bit first (exact up to 2^53).
  put(n, v) {
    let u = v < 0 ? v + 2 ** n : v;
    for (let i = n - 1; i >= 0; i--) { const p = 2 ** i; this.bits.push(u >= p ? 1 : 0); if (u >= p) u -= p; }
    return this;
  }
  bytes() {
    const out = Buffer.alloc(Math.ceil(this.bits.length / 8));
    this.bits.forEach((b, i) => { if (b) out[i >> 3] |= 0x80 >> (i & 7); });
    return out;
  }
}

function crc24q(buf) {
  let crc = 0;
  for (const byte of buf) {
    crc ^= byte << 16;
    for (let i = 0; i < 8; i++) { crc <<= 1; if (crc & 0x1000000) crc ^= 0x1864cfb; }
  }
  return crc & 0xffffff;
}

function frame(payload) {
  const head = Buffer.from([0xd3, (payload.length >> 8) & 0x03, payload.length & 0xff]);
  const body = Buffer.concat([head, payload]);
  const crc = crc24q(body);
  return Buffer.concat([body, Buffer.from([crc >> 16, (crc >> 8) & 0xff, crc & 0xff])]);
}

function ecef(latDeg, lonDeg, h) {
  const a = 6378137, f = 1 / 298.257223563, e2 = f * (2 - f);
  const lat = latDeg * Math.PI / 180, lon = lonDeg * Math.PI / 180;
  const n = a / Math.sqrt(1 - e2 * Math.sin(lat) ** 2);
  return [(n + h) * Math.cos(lat) * Math.cos(lon), (n + h) * Math.cos(lat) * Math.sin(lon), (n * (1 - e2) + h) * Math.sin(lat)];
}

// 1005: stationary antenna reference point, ECEF in 0.1 mm; virtual = non-physical (VRS) station.
function msg1005(id, [lat, lon, h], virtual) {
  const [x, y, z] = ecef(lat, lon, h).map((m) => Math.round(m * 10000));
  return frame(new Bits().put(12, 1005).put(12, id).put(6, 0).put(1, 1).put(1, 0).put(1, 0).put(1, virtual ? 1 : 0)
    .put(38, x).put(1, 0).put(1, 0).put(38, y).put(2, 0).put(38, z).bytes());
}

// 1013: system parameters — modified Julian day and UTC second of day of `ms`, leap seconds, and the
// messages this stream sends with their interval (1.0 s, in 0.1 s units).
function msg1013(id, ms) {
  const b = new Bits().put(12, 1013).put(12, id).put(16, 40587 + Math.floor(ms / 86400000))
    .put(17, Math.floor((ms % 86400000) / 1000)).put(5, 2).put(8, LEAP_SECONDS);
  for (const m of [1005, 1013]) b.put(12, m).put(1, 0).put(16, 10);
  return frame(b.bytes());
}

// ---------------------------------------------------------------- NMEA GGA
// Returns { lat, lon, alt, ok } from a $--GGA sentence (ok = checksum and fields good), or null if it isn't one.
// The height is the sentence's altitude plus its geoid separation (height above the ellipsoid).
function parseGga(line) {
  const m = /^\$(..GGA,[^*]*)\*([0-9A-Fa-f]{2})$/.exec(line.trim());
  if (!m) return null;
  let sum = 0;
  for (const c of m[1]) sum ^= c.charCodeAt(0);
  const f = m[1].split(',');
  if (sum !== parseInt(m[2], 16) || f.length < 12) return { ok: false };
  const deg = (s, d) => Number(s.slice(0, d)) + Number(s.slice(d)) / 60;
  const lat = deg(f[2], 2) * (f[3] === 'S' ? -1 : 1), lon = deg(f[4], 3) * (f[5] === 'W' ? -1 : 1);
  const alt = Number(f[9]) + (Number(f[11]) || 0);
  return { lat, lon, alt, ok: [lat, lon, alt].every(Number.isFinite) };
}

// ---------------------------------------------------------------- caster
function sourceTable() {
  const [lat, lon] = opts.station;
  const lines = Object.entries(MOUNTS).map(([mp, m]) => ['STR', mp, m.name, 'RTCM 3.2', '1005(1),1013(1)', 0, 'GPS',
    'STANDIN', 'XXX', lat.toFixed(2), lon.toFixed(2), m.nmea, m.solution, 'caster.js', 'none', 'B', 'N', 0, ''].join(';'));
  const body = lines.join('\r\n') + '\r\nENDSOURCETABLE\r\n';
  return `SOURCETABLE 200 OK\r\nServer: NTRIP stand-in caster\r\nContent-Type: text/plain\r\nContent-Length: ${Buffer.byteLength(body)}\r\n\r\n${body}`;
}

function serve(sock) {
  const who = `${sock.remoteAddress}:${sock.remotePort}`;
  let head = '', rest = '', stream = null, gga = null; // gga: the client's last good position

  const onGgaLines = (text) => {
    for (const line of text.split(/\r?\n/)) {
      const g = parseGga(line);
      if (!g) continue;
      console.log(`${who} GGA ${line.trim()}${g.ok ? '' : '  (bad checksum or fields)'}`);
      if (g.ok) gga = g;
    }
  };

  // Whole lines the client sends after the request; a partial line waits for the next chunk.
  const upstream = (text) => {
    rest += text;
    const i = rest.lastIndexOf('\n');
    if (i >= 0) { onGgaLines(rest.slice(0, i)); rest = rest.slice(i + 1); }
  };

  const start = (mp) => {
    const m = MOUNTS[mp];
    console.log(`${who} streaming /${mp}`);
    const send = () => {
      const pos = m.nmea ? gga && [gga.lat, gga.lon, gga.alt] : opts.station;
      if (!pos) return; // a VRS has no station until the rover's position has come
      sock.write(Buffer.concat([msg1005(m.id, pos, m.nmea), msg1013(m.id, Date.now())]));
    };
    send();
    stream = setInterval(send, 1000);
  };

  sock.on('data', (chunk) => {
    if (stream) return upstream(chunk.toString('latin1'));
    head += chunk.toString('latin1');
    const end = head.indexOf('\r\n\r\n');
    if (end < 0) { if (head.length > 8192) sock.destroy(); return; }
    const lines = head.slice(0, end).split('\r\n');
    const [method, path] = lines[0].split(' ');
    const auth = lines.map((l) => /^authorization:\s*basic\s+(\S+)/i.exec(l)).find(Boolean);
    const given = auth ? Buffer.from(auth[1], 'base64').toString() : null;
    const mp = (path || '').replace(/^\//, '');
    console.log(`${who} ${lines[0]}`);
    onGgaLines(lines.slice(1).join('\n'));
    if (method !== 'GET') return sock.end('HTTP/1.0 405 Method Not Allowed\r\n\r\n');
    if (mp === '') return sock.end(sourceTable());
    if (!MOUNTS[mp]) { console.log(`${who} 404 unknown mount point /${mp}`); return sock.end('HTTP/1.0 404 Not Found\r\n\r\n'); }
    if (given !== `${opts.user}:${opts.password}`) {
      console.log(`${who} 401 ${given === null ? 'no credentials' : 'wrong user or password'}`);
      return sock.end(`HTTP/1.0 401 Unauthorized\r\nWWW-Authenticate: Basic realm="/${mp}"\r\n\r\n`);
    }
    sock.write('ICY 200 OK\r\n\r\n');
    start(mp);
    upstream(head.slice(end + 4));
  });
  sock.on('error', () => {});
  sock.on('close', () => { if (stream) { clearInterval(stream); console.log(`${who} closed`); } });
}

const server = net.createServer(serve);
server.listen(opts.port, '127.0.0.1', () => {
  console.log(`NTRIP stand-in caster on 127.0.0.1:${server.address().port} (user ${opts.user}, mount points ${Object.keys(MOUNTS).join(', ')})`);
});
