// Stand-in for the outside services GcsX talks to that cannot be reached here: the AI chat providers
// (Gemini generateContent, Groq / OpenRouter chat/completions, the AIS JSON-RPC chat), the Google OAuth
// sign-in (auth page, token, userinfo), the ArduPilot firmware manifest, the company firmware catalogue
// (GitHub tree + raw files), the relay's remote-firmware API and the ClickOnce update manifest.
// No language model and no real account stand behind it: chat replies are marked stand-in echoes.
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
      json(res, 404, { error: 'no stand-in service at ' + req.method + ' ' + p });
    } catch (e) {
      json(res, e instanceof SyntaxError ? 400 : 500, { error: e.message });
    }
  });
});
server.listen(PORT, '127.0.0.1', () => console.log(`stand-in servers listening on http://127.0.0.1:${server.address().port}`));
