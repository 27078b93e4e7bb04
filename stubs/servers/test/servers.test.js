// Checks one request per service family of the stand-in servers (servers.js), started on a free port.
'use strict';
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const crypto = require('node:crypto');
const zlib = require('node:zlib');
const path = require('node:path');

const TOKEN = 'test-relay-token';
let child, base;

before(async () => {
  child = spawn(process.execPath, [path.join(__dirname, '..', 'servers.js'), '--port', '0', '--relay-token', TOKEN]);
  base = await new Promise((resolve, reject) => {
    const timer = setTimeout(() => reject(new Error('server did not start')), 5000);
    child.stdout.on('data', (d) => {
      const m = /http:\/\/127\.0\.0\.1:(\d+)/.exec(d.toString());
      if (m) { clearTimeout(timer); console.log('stand-in servers on port ' + m[1]); resolve(m[0]); }
    });
  });
});
after(() => child.kill());

const b64url = (buf) => buf.toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const post = (url, body, headers = {}) => fetch(base + url, { method: 'POST', body: JSON.stringify(body), headers: { 'Content-Type': 'application/json', ...headers } });

test('chat: stand-in reply with token counts, 401 without a key', { timeout: 10000 }, async () => {
  const ok = await post('/gemini/v1beta/models/gemini-2.5-flash:generateContent',
    { systemInstruction: { parts: [{ text: 'sys' }] }, contents: [{ role: 'user', parts: [{ text: 'What is ARMING_CHECK?' }] }] },
    { 'x-goog-api-key': 'k' });
  const r = await ok.json();
  assert.strictEqual(ok.status, 200);
  assert.strictEqual(r.candidates[0].content.parts[0].text, 'stand-in reply: What is ARMING_CHECK?');
  const u = r.usageMetadata;
  assert.strictEqual(u.totalTokenCount, u.promptTokenCount + u.candidatesTokenCount);
  assert.ok(u.promptTokenCount > 0);

  const denied = await post('/groq/openai/v1/chat/completions', { model: 'm', messages: [{ role: 'user', content: 'hi' }] });
  assert.strictEqual(denied.status, 401);
  assert.ok((await denied.json()).error.message);
});

test('oauth: code with PKCE, token, userinfo', { timeout: 10000 }, async () => {
  const verifier = b64url(crypto.randomBytes(32));
  const challenge = b64url(crypto.createHash('sha256').update(verifier).digest());
  const redirect = 'http://127.0.0.1:50123/';
  const signIn = async () => {
    const q = new URLSearchParams({ response_type: 'code', client_id: 'cid', redirect_uri: redirect, scope: 'openid email',
      code_challenge: challenge, code_challenge_method: 'S256', state: 'st8' });
    const res = await fetch(base + '/oauth/auth?' + q, { redirect: 'manual' });
    assert.strictEqual(res.status, 302);
    const loc = new URL(res.headers.get('location'));
    assert.strictEqual(loc.origin + loc.pathname, redirect);
    assert.strictEqual(loc.searchParams.get('state'), 'st8');
    return loc.searchParams.get('code');
  };
  const token = (code, codeVerifier) => fetch(base + '/oauth/token', { method: 'POST', body: new URLSearchParams({
    grant_type: 'authorization_code', code, client_id: 'cid', redirect_uri: redirect, code_verifier: codeVerifier }) });

  assert.strictEqual((await (await token(await signIn(), 'wrong-verifier')).json()).error, 'invalid_grant');
  const t = await (await token(await signIn(), verifier)).json();
  assert.ok(t.access_token && t.refresh_token && t.id_token && t.expires_in > 0);

  const me = await fetch(base + '/oauth/userinfo', { headers: { Authorization: 'Bearer ' + t.access_token } });
  assert.strictEqual(me.status, 200);
  assert.ok((await me.json()).email);
  assert.strictEqual((await fetch(base + '/oauth/userinfo', { headers: { Authorization: 'Bearer made-up' } })).status, 401);

  const refreshed = await (await fetch(base + '/oauth/token', { method: 'POST', body: new URLSearchParams({
    grant_type: 'refresh_token', client_id: 'cid', refresh_token: t.refresh_token }) })).json();
  assert.ok(refreshed.access_token && refreshed.access_token !== t.access_token);
});

test('firmware: gzipped manifest, download matches the tree blob sha', { timeout: 10000 }, async () => {
  const gz = Buffer.from(await (await fetch(base + '/firmware/manifest.json.gz')).arrayBuffer());
  const { firmware } = JSON.parse(zlib.gunzipSync(gz));
  const entry = firmware.find((f) => f.platform === 'CubeOrange' && f.vehicletype === 'Copter');
  assert.ok(entry && entry.format === 'apj' && entry.url.startsWith(base) && entry.latest === 1);

  const { tree } = await (await fetch(base + '/company/tree?recursive=1')).json();
  const blob = tree.find((e) => e.type === 'blob' && e.path.startsWith('dortebex/') && e.path.endsWith('.apj'));
  const url = base + '/firmware/files/' + blob.path.split('/').map(encodeURIComponent).join('/');
  const file = Buffer.from(await (await fetch(url)).arrayBuffer());
  const sha = crypto.createHash('sha1').update(`blob ${file.length}\0`).update(file).digest('hex');
  assert.strictEqual(sha, blob.sha);
  assert.ok(JSON.parse(file).board_id > 0);
});

test('relay: stage checks the CRC-32 and token, then reports the staged image', { timeout: 10000 }, async () => {
  const image = Buffer.from('{"board_id":140,"image_size":4}');
  const crc = zlib.crc32(image).toString(16).padStart(8, '0');
  const stage = (crc32, token) => fetch(base + '/relay/api/firmware/stage?device=DEV-1&name=a.apj',
    { method: 'PUT', body: image, headers: { 'X-GcsX-Crc32': crc32, 'X-GcsX-Admin': token } });

  const noToken = await stage(crc, '');
  assert.strictEqual(noToken.status, 401);
  assert.strictEqual((await noToken.json()).code, 'no-token');
  const bad = await stage(crc === '00000000' ? '00000001' : '00000000', TOKEN);
  assert.strictEqual((await bad.json()).code, 'checksum');
  const ok = await (await stage(crc, TOKEN)).json();
  assert.ok(ok.transferId && ok.controlConnected);

  const status = await (await fetch(base + '/relay/api/firmware/status?device=DEV-1', { headers: { 'X-GcsX-Admin': TOKEN } })).json();
  assert.strictEqual(status.firmware.transferId, ok.transferId);
  assert.strictEqual(status.firmware.state, 'staged');
  assert.strictEqual(status.firmware.crc32, crc);
});
