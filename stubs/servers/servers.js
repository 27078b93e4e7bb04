// Stand-in for the outside services GcsX talks to that cannot be reached here: the AI chat providers
// (Gemini generateContent, Groq / OpenRouter chat/completions, the AIS JSON-RPC chat), the Google OAuth
// sign-in (auth page, token, userinfo), the ArduPilot firmware manifest, the company firmware catalogue
// (GitHub tree + raw files), the relay's remote-firmware API, the ClickOnce update manifest, map tiles (every
// provider's path below /tiles), Nominatim and what3words geocoding, opentopodata terrain, OpenSky ADS-B, the
// parameter metadata (apm.pdef.xml, from ../vehicle/params.js) and the 3-D mascot model (.glb).
// No language model and no real account stand behind it: chat replies are marked stand-in echoes. Tiles are flat
// colours and the model a grey box; places, terrain and aircraft are made up.
// Usage: node servers.js [--port 8765] [--firmware DIR] [--relay-token TOKEN] [--app-version 1.0.0.0]
'use strict';
const http = require('http');
const zlib = require('zlib');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const args = {};
for (let i = 2; i < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, '')] = process.argv[i + 1];
const PORT = args.port !== undefined ? Number(args.port) : 8765;
const FIRMWARE_DIR = path.resolve(args.firmware || path.join(__dirname, 'firmware'));
const RELAY_TOKEN = args['relay-token'] || '';
const APP_VERSION = args['app-version'] || '1.0.0.0';
const TOKEN_TTL_S = 3600;
const STAGED_S = 2, FLASH_S = 4; // the stand-in phone takes a staged image after 2 s and flashes it in 4 s
const AIS_QUOTA = 100000;

function json(res, status, obj, headers = {}) {
  const data = Buffer.from(JSON.stringify(obj));
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': data.length, ...headers });
  res.end(data);
}
function raw(res, status, data, type, headers = {}) {
  res.writeHead(status, { 'Content-Type': type, 'Content-Length': data.length, ...headers });
  res.end(data);
}
const b64url = (buf) => buf.toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const randomToken = (prefix) => prefix + b64url(crypto.randomBytes(24));
const countTokens = (text) => Math.ceil((text || '').length / 4);
const iso = (ms) => new Date(ms).toISOString();
const reply = (question) => 'stand-in reply: ' + (question || '(no question)');

// ---- OAuth: codes and tokens live in memory only.
const codes = new Map();  // code -> { clientId, redirectUri, challenge, scope, exp }
const tokens = new Map(); // token -> { kind: 'access' | 'id' | 'refresh', clientId, scope, exp }

function issue(kind, clientId, scope, ttlS) {
  const token = randomToken(kind === 'refresh' ? '1//' : kind === 'id' ? 'id.' : 'ya29.');
  tokens.set(token, { kind, clientId, scope, exp: ttlS ? Date.now() + ttlS * 1000 : Infinity });
  return token;
}
function validToken(token, kind) {
  const t = tokens.get(token);
  return t !== undefined && t.kind === kind && t.exp > Date.now() ? t : null;
}
function bearer(req) {
  const m = /^Bearer\s+(\S+)/i.exec(req.headers.authorization || '');
  return m ? m[1] : '';
}
function grantTokens(clientId, scope, refreshToken) {
  const out = {
    access_token: issue('access', clientId, scope, TOKEN_TTL_S), expires_in: TOKEN_TTL_S, scope, token_type: 'Bearer',
    id_token: issue('id', clientId, scope, TOKEN_TTL_S),
  };
  if (refreshToken) out.refresh_token = refreshToken;
  return out;
}

function oauthAuth(res, q) {
  let redirect;
  try { redirect = new URL(q.get('redirect_uri')); } catch { return raw(res, 400, Buffer.from('Error 400: invalid_request (redirect_uri)'), 'text/plain'); }
  const challenge = q.get('code_challenge');
  let error = null;
  if (q.get('response_type') !== 'code') error = 'unsupported_response_type';
  else if (!q.get('client_id') || (challenge && q.get('code_challenge_method') !== 'S256')) error = 'invalid_request';
  if (error) redirect.searchParams.set('error', error);
  else {
    const code = randomToken('4/');
    codes.set(code, { clientId: q.get('client_id'), redirectUri: q.get('redirect_uri'), challenge, scope: q.get('scope') || '', exp: Date.now() + 600000 });
    redirect.searchParams.set('code', code);
    redirect.searchParams.set('scope', q.get('scope') || '');
  }
  if (q.get('state') !== null) redirect.searchParams.set('state', q.get('state'));
  res.writeHead(302, { Location: redirect.toString(), 'Content-Length': 0 });
  res.end();
}

function oauthToken(res, body) {
  const f = new URLSearchParams(body.toString('utf8'));
  const fail = (error, description) => json(res, 400, { error, error_description: description });
  if (f.get('grant_type') === 'authorization_code') {
    const c = codes.get(f.get('code'));
    codes.delete(f.get('code'));
    if (!c || c.exp < Date.now() || c.clientId !== f.get('client_id') || c.redirectUri !== f.get('redirect_uri'))
      return fail('invalid_grant', 'Malformed auth code.');
    if (c.challenge && b64url(crypto.createHash('sha256').update(f.get('code_verifier') || '').digest()) !== c.challenge)
      return fail('invalid_grant', 'Invalid code verifier.');
    return json(res, 200, grantTokens(c.clientId, c.scope, issue('refresh', c.clientId, c.scope, 0)));
  }
  if (f.get('grant_type') === 'refresh_token') {
    const r = validToken(f.get('refresh_token'), 'refresh');
    if (!r || r.clientId !== f.get('client_id')) return fail('invalid_grant', 'Token has been expired or revoked.');
    return json(res, 200, grantTokens(r.clientId, r.scope, null));
  }
  return fail('unsupported_grant_type', 'Invalid grant_type: ' + (f.get('grant_type') || ''));
}

function oauthUserInfo(req, res) {
  if (!validToken(bearer(req), 'access'))
    return json(res, 401, { error: 'invalid_request', error_description: 'Invalid Credentials' },
      { 'WWW-Authenticate': 'Bearer realm="https://accounts.google.com/", error="invalid_token"' });
  json(res, 200, { sub: '100000000000000000001', name: 'Stand-in User', given_name: 'Stand-in', family_name: 'User',
    email: 'standin.user@example.com', email_verified: true });
}

// ---- AI chat providers: a stand-in answer echoing the last user message.
function gemini(req, res, body, model) {
  const key = (req.headers['x-goog-api-key'] || '').trim();
  const token = bearer(req);
  if (!key && !validToken(token, 'access'))
    return json(res, 401, { error: { code: 401, status: 'UNAUTHENTICATED', message: token
      ? 'Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.'
      : 'Request is missing required authentication credential. Expected OAuth 2 access token, login cookie or other valid authentication credential.' } });
  const r = JSON.parse(body.toString('utf8'));
  const texts = (parts) => (parts || []).map((p) => p.text || '').join('');
  const contents = r.contents || [];
  const lastUser = [...contents].reverse().find((c) => c.role === 'user' && texts(c.parts));
  const text = reply(lastUser && texts(lastUser.parts));
  const prompt = countTokens(texts(r.systemInstruction && r.systemInstruction.parts) + contents.map((c) => texts(c.parts)).join(''));
  const answer = countTokens(text);
  json(res, 200, {
    candidates: [{ content: { role: 'model', parts: [{ text }] }, finishReason: 'STOP', index: 0 }],
    usageMetadata: { promptTokenCount: prompt, candidatesTokenCount: answer, totalTokenCount: prompt + answer },
    modelVersion: model,
  });
}

function chatCompletions(req, res, body, openRouter) {
  if (!bearer(req))
    return json(res, 401, openRouter
      ? { error: { message: 'No auth credentials found', code: 401 } }
      : { error: { message: 'Invalid API Key', type: 'invalid_request_error', code: 'invalid_api_key' } });
  const r = JSON.parse(body.toString('utf8'));
  const text = (m) => (typeof m.content === 'string' ? m.content : (m.content || []).map((p) => p.text || '').join(''));
  const messages = r.messages || [];
  const lastUser = [...messages].reverse().find((m) => m.role === 'user' && text(m));
  const content = reply(lastUser && text(lastUser));
  const prompt = countTokens(messages.map(text).join(''));
  const answer = countTokens(content);
  json(res, 200, {
    id: 'chatcmpl-' + crypto.randomUUID(), object: 'chat.completion', created: Math.floor(Date.now() / 1000), model: r.model,
    choices: [{ index: 0, message: { role: 'assistant', content }, finish_reason: 'stop' }],
    usage: { prompt_tokens: prompt, completion_tokens: answer, total_tokens: prompt + answer },
  });
}

const aisUsed = new Map(); // id token -> tokens used
function aisChat(req, res, body) {
  let r;
  try { r = JSON.parse(body.toString('utf8')); } catch { return json(res, 400, { jsonrpc: '2.0', id: null, error: { code: -32700, message: 'Parse error' } }); }
  const token = bearer(req);
  if (!validToken(token, 'id'))
    return json(res, 401, { jsonrpc: '2.0', id: r.id ?? null, error: { code: 401, message: token ? 'Invalid or expired id token' : 'Missing Authorization bearer token' } });
  if (r.method !== 'chat/query')
    return json(res, 200, { jsonrpc: '2.0', id: r.id ?? null, error: { code: -32601, message: 'Method not found: ' + r.method } });
  const p = r.params || {};
  const message = reply(p.message);
  const prompt = countTokens((p.message || '') + (p.parameters ? JSON.stringify(p.parameters) : ''));
  const answer = countTokens(message);
  const used = (aisUsed.get(token) || 0) + prompt + answer;
  aisUsed.set(token, used);
  json(res, 200, { jsonrpc: '2.0', id: r.id ?? null, result: { message, usage: {
    used, total: AIS_QUOTA, available: Math.max(0, AIS_QUOTA - used), lastPromptTokens: prompt, lastCompletionTokens: answer } } });
}

// ---- Firmware: manifest, company catalogue (git tree) and files, all from FIRMWARE_DIR.
const gitSha = (type, data) => crypto.createHash('sha1').update(`${type} ${data.length}\0`).update(data).digest('hex');
const fileUrl = (base, rel) => base + '/firmware/files/' + rel.split('/').map(encodeURIComponent).join('/');

// Walks a folder like `git ls-tree -r -t`: each entry with its blob or tree SHA-1; returns the folder's tree SHA-1.
function gitTree(rel, out) {
  const dir = path.join(FIRMWARE_DIR, rel);
  const objects = [];
  for (const d of fs.readdirSync(dir, { withFileTypes: true }).sort((a, b) => (a.name < b.name ? -1 : 1))) {
    const p = rel ? rel + '/' + d.name : d.name;
    let entry;
    if (d.isDirectory()) {
      entry = { path: p, mode: '040000', type: 'tree' };
      out.push(entry);
      entry.sha = gitTree(p, out);
    } else if (d.isFile()) {
      const data = fs.readFileSync(path.join(dir, d.name));
      entry = { path: p, mode: '100644', type: 'blob', sha: gitSha('blob', data), size: data.length };
      out.push(entry);
    } else continue;
    objects.push({ key: Buffer.from(d.name + (d.isDirectory() ? '/' : '')),
      data: Buffer.concat([Buffer.from(`${d.isDirectory() ? '40000' : '100644'} ${d.name}\0`), Buffer.from(entry.sha, 'hex')]) });
  }
  objects.sort((a, b) => Buffer.compare(a.key, b.key));
  return gitSha('tree', Buffer.concat(objects.map((o) => o.data)));
}

// Builds laid out as on the firmware server: {Vehicle}/{stable|beta|latest}-{x.y.z}/{platform}/{file}.apj
const RELEASE = { stable: 'OFFICIAL', beta: 'BETA', latest: 'DEV' };
const MAV_TYPE = { Copter: 'QUADROTOR', Heli: 'HELICOPTER', Plane: 'FIXED_WING', Rover: 'GROUND_ROVER', Sub: 'SUBMARINE',
  AntennaTracker: 'ANTENNA_TRACKER', Blimp: 'AIRSHIP' };
function manifest(base) {
  const tree = [];
  gitTree('', tree);
  const firmware = [];
  for (const { path: rel, type } of tree) {
    const m = /^([A-Za-z]+)\/(stable|beta|latest)-(\d+\.\d+\.\d+)\/([^/]+)\/[^/]+\.apj$/.exec(rel);
    if (type !== 'blob' || !m || !MAV_TYPE[m[1]]) continue;
    const apj = JSON.parse(fs.readFileSync(path.join(FIRMWARE_DIR, rel), 'utf8'));
    firmware.push({ vehicletype: m[1], platform: m[4], 'mav-firmware-version-type': RELEASE[m[2]], 'mav-firmware-version': m[3],
      'mav-firmware-version-str': m[3], 'mav-type': MAV_TYPE[m[1]], format: 'apj', url: fileUrl(base, rel),
      board_id: apj.board_id, 'git-sha': apj.git_identity, latest: 0 });
  }
  // latest = 1 for the newest version of each vehicle / board / release kind.
  const key = (f) => [f.vehicletype, f.platform, f['mav-firmware-version-type']].join('|');
  const num = (v) => v.split('.').reduce((n, x) => n * 1000 + Number(x), 0);
  const newest = new Map();
  for (const f of firmware) if (!newest.has(key(f)) || num(f['mav-firmware-version']) > num(newest.get(key(f))['mav-firmware-version'])) newest.set(key(f), f);
  for (const f of newest.values()) f.latest = 1;
  return zlib.gzipSync(JSON.stringify({ 'format-version': '1.0.0', firmware }));
}

function firmwareFile(res, rel) {
  const file = path.resolve(FIRMWARE_DIR, decodeURIComponent(rel));
  if (!file.startsWith(FIRMWARE_DIR + path.sep) || !fs.existsSync(file) || !fs.statSync(file).isFile())
    return json(res, 404, { message: 'Not Found' });
  raw(res, 200, fs.readFileSync(file), 'application/octet-stream');
}

// ---- Relay remote-firmware API: every valid device code counts as a phone on the control channel.
const staged = new Map(); // device -> { transferId, name, size, crc32, total, stagedAt }

function firmwareStatus(s) {
  const t = (Date.now() - s.stagedAt) / 1000;
  const fw = { transferId: s.transferId, name: s.name, size: s.size, crc32: s.crc32, stagedUtc: iso(s.stagedAt),
    expiresUtc: iso(s.stagedAt + 600000) };
  if (t < STAGED_S) return { state: 'staged', ...fw, updatedUtc: iso(s.stagedAt) };
  if (t >= STAGED_S + FLASH_S) return { state: 'done', ...fw, bytesSent: s.size, phase: 'done', written: s.total, total: s.total,
    progress: 1, updatedUtc: iso(s.stagedAt + (STAGED_S + FLASH_S) * 1000) };
  const p = (t - STAGED_S) / FLASH_S; // erasing, then programming, then verifying
  const out = { state: 'flashing', ...fw, bytesSent: s.size, phase: p < 0.25 ? 'erasing' : p < 0.85 ? 'programming' : 'verifying',
    total: s.total, updatedUtc: iso(Date.now()) };
  if (p >= 0.25) {
    out.written = Math.min(s.total, Math.round(s.total * (p - 0.25) / 0.6));
    out.progress = out.written / s.total;
  }
  return out;
}

function relay(req, res, body, action, q) {
  const fail = (status, code, error) => json(res, status, { code, error });
  const admin = req.headers['x-gcsx-admin'];
  if (admin === undefined) return fail(400, 'no-admin-header', 'X-GcsX-Admin header missing');
  if (!admin.trim()) return fail(401, 'no-token', 'empty firmware token');
  if (!RELAY_TOKEN || admin !== RELAY_TOKEN) return fail(403, 'bad-token', 'firmware token refused');
  const device = q.get('device');
  if (!device) return fail(400, 'no-device', 'device query parameter missing');
  if (!/^[A-Za-z0-9_-]{1,64}$/.test(device)) return fail(404, 'unknown-device', 'no session for ' + device);
  const current = staged.get(device);
  const fw = current && firmwareStatus(current);

  if (action === 'status' && req.method === 'GET')
    return json(res, 200, { deviceCode: device, controlState: 'live', controlConnected: true, ...(fw && { firmware: fw }) });
  if (action === 'cancel' && req.method === 'POST') {
    if (!fw || fw.state !== 'staged') return fail(409, 'cannot-cancel', 'nothing staged for ' + device);
    staged.delete(device);
    return json(res, 200, { cancelled: true, transferId: fw.transferId });
  }
  if (action === 'stage' && req.method === 'PUT') {
    const name = q.get('name') || '';
    const crc = req.headers['x-gcsx-crc32'] || '';
    if (!/^[A-Za-z0-9._+-]{1,128}$/.test(name)) return fail(400, 'bad-name', 'bad file name');
    if (!/^[0-9a-fA-F]{8}$/.test(crc)) return fail(400, 'bad-crc', 'X-GcsX-Crc32 must be 8 hex digits');
    if (req.headers['content-length'] === undefined) return fail(411, 'no-length', 'Content-Length required');
    if (body.length > 4 * 1024 * 1024) return fail(413, 'too-large', 'image over 4 MiB');
    const actual = zlib.crc32(body).toString(16).padStart(8, '0');
    if (actual !== crc.toLowerCase()) return fail(422, 'checksum', `CRC-32 ${actual} does not match header ${crc.toLowerCase()}`);
    if (fw && fw.state === 'flashing') return fail(409, 'busy', 'the phone is flashing ' + fw.name);
    let total = body.length;
    try { total = JSON.parse(body.toString('utf8')).image_size || total; } catch { /* not an .apj: the upload size is flashed */ }
    const s = { transferId: crypto.randomUUID(), name, size: body.length, crc32: actual, total, stagedAt: Date.now() };
    staged.set(device, s);
    return json(res, 200, { transferId: s.transferId, controlConnected: true, replaced: fw?.state === 'staged',
      expiresUtc: iso(s.stagedAt + 600000), detail: `stand-in relay: stored ${name} (${body.length} B); the stand-in phone takes it in ${STAGED_S} s` });
  }
  return fail(405, 'method', `${req.method} not allowed on ${action}`);
}

// ---- Map tiles: every provider's own path below one base; a flat PNG whose colour follows the provider and
// layer (the path before z/x/y) and the parity of x+y, with a darker edge, so a provider switch and a pan show.
const PNG_SIGNATURE = Buffer.from([0x89, 0x50, 0x4e, 0x47, 0x0d, 0x0a, 0x1a, 0x0a]);
function png(width, height, pixel) {
  const rows = Buffer.alloc((width * 4 + 1) * height);
  for (let y = 0, o = 0; y < height; y++) {
    rows[o++] = 0; // filter: none
    for (let x = 0; x < width; x++, o += 4) rows.set(pixel(x, y), o);
  }
  const chunk = (type, data) => {
    const body = Buffer.concat([Buffer.from(type, 'latin1'), data]);
    const out = Buffer.alloc(body.length + 8);
    out.writeUInt32BE(data.length, 0);
    body.copy(out, 4);
    out.writeUInt32BE(zlib.crc32(body), body.length + 4);
    return out;
  };
  const ihdr = Buffer.alloc(13);
  ihdr.writeUInt32BE(width, 0);
  ihdr.writeUInt32BE(height, 4);
  ihdr[8] = 8; // bit depth
  ihdr[9] = 6; // RGBA
  return Buffer.concat([PNG_SIGNATURE, chunk('IHDR', ihdr), chunk('IDAT', zlib.deflateSync(rows)), chunk('IEND', Buffer.alloc(0))]);
}
function hsl(h, s, l) {
  const a = s * Math.min(l, 1 - l);
  const k = (n) => (n + h / 30) % 12;
  return [0, 8, 4].map((n) => Math.round(255 * (l - a * Math.max(-1, Math.min(k(n) - 3, 9 - k(n), 1)))));
}

// Reads the layer and z/x/y from a provider's path: Bing quadkeys, Google's lyrs=..&x=..&y=..&z=.., Esri / USGS /
// VWorld .../z/y/x, the others .../z/x/y.
function tileIndex(p) {
  let m;
  if ((m = /^(.*\/tiles\/[arh])([0-3]+)\.jpe?g$/.exec(p))) {
    let x = 0, y = 0;
    for (const d of m[2]) { x = x * 2 + (d & 1); y = y * 2 + (d >> 1); }
    return { layer: m[1], z: m[2].length, x, y };
  }
  if ((m = /^(.*\/lyrs=\w+)&x=(\d+)&y=(\d+)&z=(\d+)$/.exec(p))) return { layer: m[1], z: +m[4], x: +m[2], y: +m[3] };
  if ((m = /^(.*)\/(\d+)\/(\d+)\/(\d+)(\.\w+)?$/.exec(p))) {
    const zyx = /MapServer\/tile$|\/req\/wmts\//i.test(m[1]);
    return { layer: m[1], z: +m[2], x: +(zyx ? m[4] : m[3]), y: +(zyx ? m[3] : m[4]) };
  }
  return null;
}

function tile(res, p) {
  const t = tileIndex(p);
  if (!t || t.z > 24 || t.x >= 2 ** t.z || t.y >= 2 ** t.z) return raw(res, 404, Buffer.from('Tile not found'), 'text/plain');
  const hue = zlib.crc32(t.layer) % 360;
  const odd = (t.x + t.y) % 2 === 1;
  const alpha = /\/Hybrid$/.test(t.layer) ? 96 : 255; // VWorld's label layer is drawn over its imagery
  const fill = [...hsl(hue, 0.45, odd ? 0.62 : 0.74), alpha], edge = [...hsl(hue, 0.45, 0.4), alpha];
  raw(res, 200, png(256, 256, (x, y) => (x === 0 || y === 0 ? edge : fill)), 'image/png', { 'Cache-Control': 'max-age=86400' });
}

// ---- Geocoding: a small place list for Nominatim (search, reverse) and what3words (three-word names).
const PLACES = [
  { name: 'Seoul', alt: '서울', country: 'South Korea', cc: 'kr', lat: 37.5666, lon: 126.9782, words: 'lantern.river.palace' },
  { name: 'Busan', alt: '부산', country: 'South Korea', cc: 'kr', lat: 35.1796, lon: 129.0756, words: 'harbor.gull.bridge' },
  { name: 'Canberra', country: 'Australia', cc: 'au', lat: -35.2809, lon: 149.13, words: 'magpie.lake.parliament' },
  { name: 'Tokyo', country: 'Japan', cc: 'jp', lat: 35.6764, lon: 139.65, words: 'tower.cherry.station' },
  { name: 'London', country: 'United Kingdom', cc: 'gb', lat: 51.5072, lon: -0.1276, words: 'bridge.fog.clock' },
  { name: 'San Francisco', country: 'United States', cc: 'us', lat: 37.7749, lon: -122.4194, words: 'cable.hill.bay' },
];
const distanceM = (lat1, lon1, lat2, lon2) => {
  const r = Math.PI / 180;
  const a = Math.sin((lat2 - lat1) * r / 2) ** 2 + Math.cos(lat1 * r) * Math.cos(lat2 * r) * Math.sin((lon2 - lon1) * r / 2) ** 2;
  return 12742000 * Math.asin(Math.sqrt(a));
};
const nearest = (lat, lon) => PLACES.reduce((a, b) => (distanceM(lat, lon, a.lat, a.lon) <= distanceM(lat, lon, b.lat, b.lon) ? a : b));
function nominatimPlace(pl) {
  const i = PLACES.indexOf(pl);
  const deg = (v) => v.toFixed(7);
  return { place_id: 100001 + i, licence: 'Stand-in place list', osm_type: 'relation', osm_id: 2001 + i, lat: deg(pl.lat), lon: deg(pl.lon),
    category: 'boundary', type: 'administrative', place_rank: 16, importance: 0.8, addresstype: 'city', name: pl.name,
    display_name: `${pl.name}, ${pl.country}`, address: { city: pl.name, country: pl.country, country_code: pl.cc },
    boundingbox: [pl.lat - 0.1, pl.lat + 0.1, pl.lon - 0.1, pl.lon + 0.1].map(deg) };
}
function nominatim(res, action, q) {
  if (action === 'search') {
    const text = (q.get('q') || '').trim().toLowerCase();
    const hits = text.length < 2 ? [] : PLACES.filter((pl) => [pl.name, pl.alt].some((n) => n && (text.includes(n.toLowerCase()) || n.toLowerCase().startsWith(text))));
    return json(res, 200, hits.map(nominatimPlace));
  }
  const lat = Number(q.get('lat')), lon = Number(q.get('lon'));
  if (!q.get('lat') || !q.get('lon') || !(Math.abs(lat) <= 90) || !(Math.abs(lon) <= 180))
    return json(res, 400, { error: { code: 400, message: 'Parameter lat/lon must be a number in range' } });
  json(res, 200, nominatimPlace(nearest(lat, lon)));
}

function what3words(res, action, q) {
  const fail = (status, code, message) => json(res, status, { error: { code, message } });
  if (!(q.get('key') || '').trim()) return fail(401, 'MissingKey', 'Authentication failed; missing API key');
  let pl;
  if (action === 'convert-to-coordinates') {
    pl = PLACES.find((p) => p.words === (q.get('words') || '').replace(/^\/+/, '').toLowerCase());
    if (!pl) return fail(400, 'BadWords', 'words must be a valid 3 word address, such as filled.count.soap or ///filled.count.soap');
  } else {
    const [lat, lng] = (q.get('coordinates') || '').split(',').map(Number);
    if (!(Math.abs(lat) <= 90) || !(Math.abs(lng) <= 180)) return fail(400, 'BadCoordinates', 'coordinates must be two comma separated lat,lng coordinates');
    pl = nearest(lat, lng);
  }
  const d = 0.000015; // a 3 m square around the place
  json(res, 200, { country: pl.cc.toUpperCase(), square: { southwest: { lng: pl.lon - d, lat: pl.lat - d }, northeast: { lng: pl.lon + d, lat: pl.lat + d } },
    nearestPlace: pl.name, coordinates: { lng: pl.lon, lat: pl.lat }, words: pl.words, language: 'en' });
}

// ---- Terrain (opentopodata): a smooth made-up ground around 650 m, hills of about 1-5 km.
const elevation = (lat, lon) => 650 + 80 * Math.sin(lat * 2 * Math.PI / 0.05) * Math.cos(lon * 2 * Math.PI / 0.07)
  + 30 * Math.sin((lat + lon) * 2 * Math.PI / 0.013);
function opentopodata(res, dataset, q) {
  const fail = (error) => json(res, 400, { error, status: 'INVALID_REQUEST' });
  const text = q.get('locations') || '';
  const locations = text.split('|').map((s) => s.split(',').map(Number));
  if (!text || locations.some((l) => l.length !== 2 || !(Math.abs(l[0]) <= 90) || !(Math.abs(l[1]) <= 180)))
    return fail('Unable to parse location string: ' + text);
  if (locations.length > 100) return fail(`Too many locations provided (${locations.length}), the limit is 100.`);
  json(res, 200, { results: locations.map(([lat, lng]) => ({ dataset, elevation: Math.round(elevation(lat, lng) * 10) / 10, location: { lat, lng } })),
    status: 'OK' });
}

// ---- ADS-B (OpenSky states/all): three aircraft circling inside the requested bounding box.
const AIRCRAFT = [ // icao24, callsign, origin country, ground speed (m/s), altitude (m)
  ['7c6b2d', 'QFA451  ', 'Australia', 120, 1800],
  ['71c011', 'KAL123  ', 'Republic of Korea', 200, 3400],
  ['a8f1c2', 'N512SA  ', 'United States', 55, 700],
];
function openSky(res, q) {
  const num = (k, d) => (q.get(k) !== null && Number.isFinite(Number(q.get(k))) ? Number(q.get(k)) : d);
  const [latMin, lonMin, latMax, lonMax] = [num('lamin', -90), num('lomin', -180), num('lamax', 90), num('lomax', 180)];
  const now = Date.now() / 1000;
  const cLat = (latMin + latMax) / 2, cLon = (lonMin + lonMax) / 2;
  const mPerDegLon = 111320 * Math.cos(cLat * Math.PI / 180);
  const states = AIRCRAFT.map(([icao, callsign, country, speed, alt], i) => {
    // Circles of a share of the box (at least 300 m), flown at the aircraft's speed in alternate directions.
    const r = Math.max(300, (0.3 + 0.2 * i) * Math.min((latMax - latMin) * 111320, (lonMax - lonMin) * mPerDegLon) / 2);
    const w = (i % 2 ? -1 : 1) * speed / r;
    const a = w * now + i * 2.1;
    const lat = cLat + r * Math.sin(a) / 111320, lon = cLon + r * Math.cos(a) / mPerDegLon;
    const vn = r * w * Math.cos(a), ve = -r * w * Math.sin(a);
    const track = (Math.atan2(ve, vn) * 180 / Math.PI + 360) % 360;
    return [icao, callsign, country, Math.floor(now), Math.floor(now), lon, lat, alt, false, Math.hypot(vn, ve), track, 0, null,
      alt + 40, String(1200 + i), false, 0];
  });
  json(res, 200, { time: Math.floor(now), states });
}

// ---- Parameter metadata (apm.pdef.xml) built from the stand-in vehicle's parameter table: a description from
// the name, units and a range from its kind, the vehicle's starting value as default, enum values or a bitmask for a few.
const PARAMS_FILE = path.join(__dirname, '..', 'vehicle', 'params.js');
const GROUPS = [ // name prefix, group label ($1 = the number in the prefix)
  [/^AHRS_/, 'AHRS'], [/^ARMING_/, 'Arming'], [/^ATC_/, 'Attitude control'], [/^BARO\d?_/, 'Barometer'], [/^BATT(\d?)_/, 'Battery $1'],
  [/^BRD_/, 'Board'], [/^CAM(\d)_/, 'Camera $1'], [/^CAN_P(\d)_/, 'CAN port $1'], [/^COMPASS_/, 'Compass'], [/^EK(\d)_/, 'EKF$1'],
  [/^FENCE_/, 'Geofence'], [/^FLOW_/, 'Optical flow'], [/^FLTMODE_?/, 'Flight mode'], [/^FRAME_/, 'Frame'], [/^FS_/, 'Failsafe'],
  [/^GPS(\d?)_/, 'GPS $1'], [/^INS_/, 'Inertial sensors'], [/^LAND_/, 'Landing'], [/^LOG_/, 'Logging'], [/^LOIT_/, 'Loiter'],
  [/^MNT(\d)_/, 'Mount $1'], [/^MOT_/, 'Motors'], [/^PILOT_/, 'Pilot input'], [/^PSC_/, 'Position control'], [/^RC(\d+)_/, 'RC input $1'],
  [/^RCMAP_/, 'RC channel map'], [/^RC_/, 'RC input'], [/^RNGFND(\d)_/, 'Rangefinder $1'], [/^RTL_/, 'Return to launch'],
  [/^SCR_/, 'Scripting'], [/^SERIAL(\d)_/, 'Serial port $1'], [/^SERVO(\d+)_/, 'Servo output $1'], [/^SERVO_/, 'Servo outputs'],
  [/^STAT_/, 'Statistics'], [/^SYSID_/, 'System ID'], [/^TERRAIN_/, 'Terrain'], [/^WPNAV_|^WP_/, 'Waypoint navigation'],
];
const WORDS = {
  ACC: 'accel', ACCEL: 'acceleration', ACCTHRESH: 'accelerometer threshold', ACT: 'action', ALT: 'altitude', AMP: 'current',
  ANG: 'angle', ARM: 'arming', AUTO: 'automatic', BAUD: 'baud rate', BW: 'bandwidth', CAL: 'calibration', CH: 'channel',
  CRT: 'critical', CURR: 'current', D: 'D gain', DEC: 'declination', DEFLT: 'default', DEVID: 'device ID', DIA: 'diagonal', DN: 'down',
  DZ: 'dead zone', ENAB: 'enable', FF: 'feed-forward', FLTD: 'D-term filter', FLTE: 'error filter', FLTT: 'target filter', FREQ: 'frequency',
  FS: 'failsafe', GYR: 'gyro', HNTCH: 'harmonic notch', I: 'I gain', ID: 'ID', IMAX: 'I-term maximum', LOIT: 'loiter', MAH: 'capacity (mAh)',
  MAX: 'maximum', MIN: 'minimum', MOT: 'motor', MULT: 'multiplier', NUM: 'number', ODI: 'off-diagonal', OFFS: 'offset', OFS: 'offset',
  ORIENT: 'orientation', P: 'P gain', PERVLT: 'amps per volt', PIT: 'pitch', POS: 'position', POSXY: 'horizontal position',
  POSZ: 'vertical position', PRIO: 'priority', RAT: 'rate', RLL: 'roll', ROT: 'rotation', SCAL: 'scale', SMAX: 'slew rate limit',
  SRC: 'source', THR: 'throttle', THST: 'thrust', VEL: 'velocity', VELXY: 'horizontal velocity', VELZ: 'vertical velocity', VOLT: 'voltage',
};
// First match gives [units, min, max]; the range is widened to hold the vehicle's value. Without a match the range follows the value.
const UNITS = [
  [/^(RC|SERVO)\d+_(MIN|MAX|TRIM)$|^FS_THR_VALUE$|^MOT_PWM_M(IN|AX)$/, 'PWM', 800, 2200], [/^RC\d+_DZ$/, 'PWM', 0, 200],
  [/_FLT[DTE]$|_FREQ$|_BW$|_FILTER$|_REF$/, 'Hz', 0, 500], [/_RATE_MS$/, 'ms', 50, 200], [/LOIT_TIME$/, 'ms', 0, 60000],
  [/_TIMER$|_TIMEOUT$|_DELAY$|_DURATION$|_SPOOL_TIME$|_OVERRIDE_TIME$/, 's', 0, 120],
  [/VOLT(_MAX|_MIN)?$/, 'V', 0, 60], [/_MAH$|_CAPACITY$/, 'mAh', 0, 50000], [/_AMP_PERVLT$/, 'A/V', 0, 200], [/_AMP_OFFSET$/, 'V', -5, 5],
  [/_CURR_MAX$/, 'A', 0, 200], [/_ACCEL_[PRY]_MAX$/, 'cdeg/s/s', 0, 180000], [/^ATC_SLEW_YAW$/, 'cdeg/s', 500, 18000],
  [/^ANGLE_MAX$/, 'cdeg', 1000, 8000], [/^AHRS_TRIM_[XYZ]$/, 'rad', -0.1745, 0.1745], [/^COMPASS_DEC$/, 'rad', -3.142, 3.142],
  [/^COMPASS_OFS\d?_[XYZ]$/, 'mGauss', -400, 400], [/^COMPASS_MOT\d?_[XYZ]$/, 'mGauss/A', -1000, 1000],
  [/^COMPASS_DIA\d?_[XYZ]$|^INS_ACC\d?SCAL_[XYZ]$/, '', 0.8, 1.2], [/^COMPASS_ODI\d?_[XYZ]$/, '', -0.2, 0.2],
  [/^INS_ACC\d?OFFS_[XYZ]$/, 'm/s/s', -3.5, 3.5], [/^INS_GYR\d?OFFS_[XYZ]$/, 'rad/s', -0.2, 0.2], [/_POS\d?_[XYZ]$/, 'm', -5, 5],
  [/^ARMING_ACCTHRESH$/, 'm/s/s', 0.25, 3], [/^MOT_(SPIN_\w+|THST_HOVER|THST_EXPO|YAW_HEADROOM)$/, '', 0, 1],
  [/^RTL_ALT$|^LAND_ALT_LOW$/, 'cm', 30, 300000], [/^RTL_(ALT_FINAL|CLIMB_MIN)$|^WPNAV_RADIUS$/, 'cm', 0, 3000],
  [/^FENCE_ALT_M(AX|IN)$|^FENCE_MARGIN$|^FENCE_RADIUS$/, 'm', -100, 10000], [/_ACC(EL)?(_Z|_MAX)?$/, 'cm/s/s', 50, 1000],
  [/_SPEED(_UP|_DN|_HIGH)?$/, 'cm/s', 10, 3500], [/^MNT\d_(PITCH|ROLL|YAW)_M(IN|AX)$/, 'deg', -180, 180], [/^MNT\d_RC_RATE$/, 'deg/s', 0, 90],
  [/^SYSID_(THISMAV|MYGCS)$/, '', 1, 255], [/^RCMAP_|_CH$/, '', 1, 16],
];
const READ_ONLY = /DEVID$|_DEV_ID\d?$|^INS_(ACC|GYR)\d?_ID$|_SERIAL_NUM$|^STAT_(BOOTCNT|FLTTIME|RUNTIME)$|^FORMAT_VERSION$/;
const bitsOf = (labels) => Object.fromEntries(labels.map((l, i) => [i, l]));
const ENABLE = { 0: 'Disabled', 1: 'Enabled' };
const OPTIONS = [ // name pattern, values or bits (code: label)
  [/_ENABLE$|_ENAB$|_USE\d?$|^ATC_ANGLE_BOOST$|^SYSID_ENFORCE$|^COMPASS_AUTODEC$|^LOG_DISARMED$/, { values: ENABLE }],
  [/_REVERSED$/, { values: { 0: 'Normal', 1: 'Reversed' } }],
  [/^FLTMODE\d$/, { values: { 0: 'Stabilize', 1: 'Acro', 2: 'AltHold', 3: 'Auto', 4: 'Guided', 5: 'Loiter', 6: 'RTL', 7: 'Circle', 9: 'Land',
    11: 'Drift', 13: 'Sport', 15: 'AutoTune', 16: 'PosHold', 17: 'Brake', 21: 'Smart_RTL' } }],
  [/^FRAME_CLASS$/, { values: { 0: 'Undefined', 1: 'Quad', 2: 'Hexa', 3: 'Octa', 4: 'OctaQuad', 5: 'Y6', 6: 'Heli', 7: 'Tri' } }],
  [/^FRAME_TYPE$/, { values: { 0: 'Plus', 1: 'X', 2: 'V', 3: 'H', 4: 'V-Tail', 5: 'A-Tail', 10: 'Y6B' } }],
  [/^BATT\d?_FS_(LOW|CRT)_ACT$/, { values: { 0: 'None', 1: 'Land', 2: 'RTL', 3: 'SmartRTL or RTL', 4: 'SmartRTL or Land', 5: 'Terminate' } }],
  [/^FENCE_ACTION$/, { values: { 0: 'Report Only', 1: 'RTL or Land', 2: 'Always Land', 3: 'SmartRTL or RTL or Land', 4: 'Brake or Land' } }],
  [/^FS_THR_ENABLE$/, { values: { 0: 'Disabled', 1: 'Enabled always RTL', 2: 'Enabled Continue with Mission in Auto Mode', 3: 'Enabled always Land' } }],
  [/^SERIAL\d_BAUD$/, { values: { 9: '9600', 19: '19200', 38: '38400', 57: '57600', 111: '111100', 115: '115200', 230: '230400', 460: '460800', 921: '921600' } }],
  [/^SERIAL\d_PROTOCOL$/, { values: { '-1': 'None', 1: 'MAVLink1', 2: 'MAVLink2', 5: 'GPS', 9: 'Rangefinder', 23: 'RCIN', 28: 'Scripting' } }],
  [/^ARMING_CHECK$/, { bits: { 0: 'All', 1: 'Barometer', 2: 'Compass', 3: 'GPS lock', 4: 'INS', 5: 'Parameters', 6: 'RC Channels',
    7: 'Board voltage', 8: 'Battery Level', 10: 'Logging Available', 11: 'Hardware safety switch', 12: 'GPS Configuration', 13: 'System' } }],
  [/^LOG_BITMASK$/, { bits: bitsOf(['Fast Attitude', 'Medium Attitude', 'GPS', 'System Performance', 'Control Tuning', 'Navigation Tuning',
    'RC input', 'IMU', 'Mission Commands', 'Battery Monitor', 'RC output', 'Optical Flow', 'PID', 'Compass']) }],
  [/^FENCE_TYPE$/, { bits: bitsOf(['Max altitude', 'Circle', 'Polygon', 'Min altitude']) }],
  [/^FS_OPTIONS$/, { bits: bitsOf(['Continue if in Auto on RC failsafe', 'Continue if in Auto on GCS failsafe',
    'Continue if in Guided on RC failsafe', 'Continue if landing on any failsafe']) }],
  [/^SERVO_BLH_MASK$/, { bits: bitsOf(Array.from({ length: 16 }, (_, i) => `Channel${i + 1}`)) }],
  [/^(SUPER_)?SIMPLE$/, { bits: bitsOf(Array.from({ length: 6 }, (_, i) => `Flight mode ${i + 1}`)) }],
];

const xmlText = (s) => String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
const niceCeil = (v) => { const p = 10 ** Math.floor(Math.log10(v)); return Math.ceil(v / p) * p; };
function paramMeta(name, value, type) {
  let group = '', rest = name;
  for (const [re, label] of GROUPS) {
    const m = re.exec(name);
    if (m) { group = label.replace('$1', m[1] || '').trim(); rest = name.slice(m[0].length); break; }
  }
  const words = rest.split('_').flatMap((t) => t.match(/[A-Z]+|\d+/g) || []).map((t) => WORDS[t] || t.toLowerCase()).join(' ');
  const human = ((group ? group + ' ' : '') + words).replace(/^./, (c) => c.toUpperCase());
  const opt = (OPTIONS.find(([re]) => re.test(name)) || [])[1];
  let [units, min, max] = (UNITS.find(([re]) => re.test(name)) || []).slice(1);
  if (opt && opt.values) [min, max] = [Math.min(...Object.keys(opt.values).map(Number)), Math.max(...Object.keys(opt.values).map(Number))];
  else if (opt) [min, max] = [0, 2 ** (Math.max(...Object.keys(opt.bits).map(Number)) + 1) - 1];
  else if (min === undefined) [min, max] = value < 0 ? [-niceCeil(-value * 4), niceCeil(-value * 4)] : [0, value > 0 ? niceCeil(value * 4) : 1];
  if (type !== 9 && !opt && max - min > 1) [min, max] = [Math.floor(min), Math.ceil(max)]; // integer parameters
  [min, max] = [Math.min(min, value), Math.max(max, value)].map((v) => +v.toPrecision(6));
  const doc = `${human}${units ? ` (${units})` : ''}. (Stand-in description, made from the parameter's name.)`;
  const lines = [`      <param humanName="${xmlText(human)}" name="$VEHICLE:${name}" documentation="${xmlText(doc)}" user="Standard">`,
    `        <field name="Range">${min} ${max}</field>`, `        <field name="Default">${value}</field>`];
  if (units) lines.push(`        <field name="Units">${xmlText(units)}</field>`);
  if (READ_ONLY.test(name)) lines.push('        <field name="ReadOnly">True</field>');
  if (opt && opt.values) lines.push('        <values>', ...Object.entries(opt.values).sort((a, b) => a[0] - b[0])
    .map(([code, label]) => `          <value code="${code}">${xmlText(label)}</value>`), '        </values>');
  if (opt && opt.bits) lines.push('        <bitmask>', ...Object.entries(opt.bits)
    .map(([bit, label]) => `          <bit code="${bit}">${xmlText(label)}</bit>`), '        </bitmask>');
  lines.push('      </param>');
  return lines.join('\n');
}
function paramDefinitions(res, vehicle) {
  const params = require(PARAMS_FILE).map(([name, value, type]) => paramMeta(name, value, type).replace('$VEHICLE', vehicle));
  const xml = `<?xml version="1.0" encoding="utf-8"?>
<paramfile>
  <vehicles>
    <parameters name="${xmlText(vehicle)}">
${params.join('\n')}
    </parameters>
  </vehicles>
  <libraries>
  </libraries>
</paramfile>
`;
  raw(res, 200, Buffer.from(xml), 'application/xml');
}

// ---- 3-D model: a grey box as glTF 2.0 binary (positions, normals, indices, one material), named after the file asked for.
function glbBox(name) {
  const positions = [], normals = [], indices = [];
  for (let axis = 0; axis < 3; axis++) {
    for (const sign of [1, -1]) {
      const n = [0, 0, 0];
      n[axis] = sign;
      const u = [0, 0, 0], v = [0, 0, 0];
      u[(axis + 1) % 3] = 0.5;
      v[(axis + 2) % 3] = 0.5 * sign; // keeps the winding counter-clockwise seen from outside
      const base = positions.length / 3;
      for (const [a, b] of [[-1, -1], [1, -1], [1, 1], [-1, 1]]) {
        positions.push(...n.map((c, k) => c * 0.5 + a * u[k] + b * v[k]));
        normals.push(...n);
      }
      indices.push(base, base + 1, base + 2, base, base + 2, base + 3);
    }
  }
  const pos = Buffer.from(new Float32Array(positions).buffer);
  const nor = Buffer.from(new Float32Array(normals).buffer);
  const idx = Buffer.from(new Uint16Array(indices).buffer);
  const bin = Buffer.concat([pos, nor, idx, Buffer.alloc((4 - (idx.length % 4)) % 4)]);
  const gltf = {
    asset: { version: '2.0', generator: 'GcsX stand-in servers' }, scene: 0, scenes: [{ nodes: [0] }], nodes: [{ mesh: 0, name }],
    meshes: [{ name, primitives: [{ attributes: { POSITION: 0, NORMAL: 1 }, indices: 2, material: 0 }] }],
    materials: [{ name: 'placeholder', pbrMetallicRoughness: { baseColorFactor: [0.8, 0.8, 0.85, 1], metallicFactor: 0, roughnessFactor: 1 } }],
    accessors: [
      { bufferView: 0, componentType: 5126, count: positions.length / 3, type: 'VEC3', min: [-0.5, -0.5, -0.5], max: [0.5, 0.5, 0.5] },
      { bufferView: 1, componentType: 5126, count: normals.length / 3, type: 'VEC3' },
      { bufferView: 2, componentType: 5123, count: indices.length, type: 'SCALAR' },
    ],
    bufferViews: [
      { buffer: 0, byteOffset: 0, byteLength: pos.length, target: 34962 },
      { buffer: 0, byteOffset: pos.length, byteLength: nor.length, target: 34962 },
      { buffer: 0, byteOffset: pos.length + nor.length, byteLength: idx.length, target: 34963 },
    ],
    buffers: [{ byteLength: bin.length }],
  };
  let jsonChunk = Buffer.from(JSON.stringify(gltf));
  jsonChunk = Buffer.concat([jsonChunk, Buffer.alloc((4 - (jsonChunk.length % 4)) % 4, 0x20)]);
  const header = (length, type) => { const b = Buffer.alloc(8); b.writeUInt32LE(length, 0); b.writeUInt32LE(type, 4); return b; };
  const total = 12 + 8 + jsonChunk.length + 8 + bin.length;
  const fileHeader = Buffer.alloc(12);
  fileHeader.writeUInt32LE(0x46546c67, 0); // 'glTF'
  fileHeader.writeUInt32LE(2, 4);
  fileHeader.writeUInt32LE(total, 8);
  return Buffer.concat([fileHeader, header(jsonChunk.length, 0x4e4f534a), jsonChunk, header(bin.length, 0x004e4942), bin]);
}

// ---- ClickOnce deployment manifest.
function deploymentManifest(res, url) {
  const name = path.posix.basename(url.pathname);
  const xml = `<?xml version="1.0" encoding="utf-8"?>
<asmv1:assembly xmlns:asmv1="urn:schemas-microsoft-com:asm.v1" xmlns="urn:schemas-microsoft-com:asm.v2" manifestVersion="1.0">
  <assemblyIdentity name="${name}" version="${APP_VERSION}" publicKeyToken="0000000000000000" language="neutral" processorArchitecture="msil" xmlns="urn:schemas-microsoft-com:asm.v1" />
  <deployment install="true" mapFileExtensions="true">
    <deploymentProvider codebase="${url.href}" />
  </deployment>
</asmv1:assembly>
`;
  raw(res, 200, Buffer.from(xml), 'application/x-ms-application');
}

const server = http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', () => {
    const body = Buffer.concat(chunks);
    const url = new URL(req.url, 'http://' + (req.headers.host || `127.0.0.1:${PORT}`));
    const p = url.pathname;
    let m;
    try {
      if (req.method === 'POST' && (m = /\/models\/(.+):generateContent$/.exec(p))) return gemini(req, res, body, decodeURIComponent(m[1]));
      if (req.method === 'POST' && p.endsWith('/chat/completions')) return chatCompletions(req, res, body, p.startsWith('/openrouter'));
      if (req.method === 'POST' && p.startsWith('/ais')) return aisChat(req, res, body);
      if (req.method === 'GET' && p === '/oauth/auth') return oauthAuth(res, url.searchParams);
      if (req.method === 'POST' && p === '/oauth/token') return oauthToken(res, body);
      if (req.method === 'GET' && p === '/oauth/userinfo') return oauthUserInfo(req, res);
      if (req.method === 'GET' && p === '/firmware/manifest.json.gz') return raw(res, 200, manifest(url.origin), 'application/gzip');
      if (req.method === 'GET' && p.startsWith('/firmware/files/')) return firmwareFile(res, p.slice('/firmware/files/'.length));
      if (req.method === 'GET' && p === '/company/tree') {
        const tree = [];
        const sha = gitTree('', tree);
        const recursive = url.searchParams.has('recursive');
        return json(res, 200, { sha, url: url.href, tree: tree.filter((e) => recursive || !e.path.includes('/')), truncated: false });
      }
      if ((m = /\/api\/firmware\/(status|stage|cancel)$/.exec(p))) return relay(req, res, body, m[1], url.searchParams);
      if (req.method === 'GET' && p.endsWith('.application')) return deploymentManifest(res, url);
      if (req.method === 'GET' && p.startsWith('/tiles/')) return tile(res, p.slice('/tiles'.length));
      if (req.method === 'GET' && (m = /^\/nominatim\/(search|reverse)$/.exec(p))) return nominatim(res, m[1], url.searchParams);
      if (req.method === 'GET' && (m = /^\/what3words\/v3\/(convert-to-coordinates|convert-to-3wa)$/.exec(p))) return what3words(res, m[1], url.searchParams);
      if (req.method === 'GET' && (m = /^\/opentopodata\/v1\/([\w-]+)$/.exec(p))) return opentopodata(res, m[1], url.searchParams);
      if (req.method === 'GET' && p === '/opensky/api/states/all') return openSky(res, url.searchParams);
      if (req.method === 'GET' && (m = /^\/Parameters\/(\w+)\/apm\.pdef\.xml$/.exec(p))) return paramDefinitions(res, m[1]);
      if (req.method === 'GET' && (m = /\/([^/]+)\.glb$/.exec(p))) return raw(res, 200, glbBox(decodeURIComponent(m[1])), 'model/gltf-binary');
      json(res, 404, { error: 'no stand-in service at ' + req.method + ' ' + p });
    } catch (e) {
      json(res, e instanceof SyntaxError ? 400 : 500, { error: e.message });
    }
  });
});
server.listen(PORT, '127.0.0.1', () => console.log(`stand-in servers listening on http://127.0.0.1:${server.address().port}`));
