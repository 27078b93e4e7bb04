// Self-check of the stand-in vehicle: starts it on a free port and talks to it over TCP the way GcsX does
// (MAVLink 1 frames from system 255 / component 190).
'use strict';
const test = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const net = require('node:net');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { MavLinkPacketSplitter, MavLinkPacketParser, MavLinkProtocolV1, minimal, common, ardupilotmega, standard } = require('node-mavlink');

const REGISTRY = { ...minimal.REGISTRY, ...common.REGISTRY, ...ardupilotmega.REGISTRY, ...standard.REGISTRY };
const CLASS = Object.fromEntries(Object.values(REGISTRY).map((c) => [c.MSG_NAME, c]));
const gcs = new MavLinkProtocolV1(255, 190);

test('stand-in vehicle answers a GCS over TCP', { timeout: 30000 }, async (t) => {
  const logs = fs.mkdtempSync(path.join(os.tmpdir(), 'vehicle-logs-'));
  const logBytes = Buffer.from(Array.from({ length: 1000 }, (_, i) => (i * 7 + 3) & 255));
  fs.writeFileSync(path.join(logs, '00000001.BIN'), logBytes);

  const proc = spawn(process.execPath, [path.join(__dirname, '..', 'vehicle.js'), '--port', '0', '--udp', 'off', '--logs', logs]);
  t.after(() => { proc.kill(); fs.rmSync(logs, { recursive: true, force: true }); });
  const port = await new Promise((resolve, reject) => {
    proc.stdout.on('data', (d) => { const m = /TCP [\d.]+:(\d+)/.exec(String(d)); if (m) resolve(Number(m[1])); });
    proc.on('exit', (code) => reject(new Error(`vehicle exited with ${code}`)));
  });

  const sock = net.connect(port, '127.0.0.1');
  t.after(() => sock.destroy());
  const waiters = new Set();
  let seq = 0;
  sock.pipe(new MavLinkPacketSplitter()).pipe(new MavLinkPacketParser()).on('data', (pkt) => {
    const clazz = REGISTRY[pkt.header.msgid];
    if (!clazz) return;
    const msg = pkt.protocol.data(pkt.payload, clazz);
    for (const w of waiters) if (w.name === clazz.MSG_NAME && w.match(msg)) { waiters.delete(w); clearTimeout(w.timer); w.resolve(msg); }
  });
  const next = (name, match = () => true, ms = 5000) => new Promise((resolve, reject) => {
    const w = { name, match, resolve };
    w.timer = setTimeout(() => { waiters.delete(w); reject(new Error(`no ${name} within ${ms} ms`)); }, ms);
    waiters.add(w);
  });
  const send = (name, fields) => {
    const msg = Object.assign(new CLASS[name](), { targetSystem: 1, targetComponent: 1 }, fields);
    sock.write(gcs.serialize(msg, seq++ & 255));
  };
  const command = async (cmd, ...p) => {
    const ack = next('COMMAND_ACK', (a) => a.command === cmd);
    const f = { command: cmd };
    p.forEach((v, i) => { f[`_param${i + 1}`] = v; });
    send('COMMAND_LONG', f);
    return (await ack).result;
  };

  // heartbeat of a quadrotor autopilot
  const hb = await next('HEARTBEAT');
  assert.strictEqual(hb.autopilot, 3);
  assert.strictEqual(hb.type, 2);

  // parameters: read by name, set, read back by index
  let pv = next('PARAM_VALUE', (m) => m.paramId === 'RTL_ALT');
  send('PARAM_REQUEST_READ', { paramId: 'RTL_ALT', paramIndex: -1 });
  const rtlAlt = await pv;
  assert.strictEqual(rtlAlt.paramValue, 1500);
  pv = next('PARAM_VALUE', (m) => m.paramId === 'RTL_ALT' && m.paramValue === 2500);
  send('PARAM_SET', { paramId: 'RTL_ALT', paramValue: 2500, paramType: 9 });
  await pv;
  pv = next('PARAM_VALUE', (m) => m.paramIndex === rtlAlt.paramIndex);
  send('PARAM_REQUEST_READ', { paramId: '', paramIndex: rtlAlt.paramIndex });
  assert.strictEqual((await pv).paramValue, 2500);

  // mission upload, then download
  const items = [[16, -353632610, 1491652300, 0], [22, 0, 0, 10], [16, -353640000, 1491660000, 25]];
  let ack = next('MISSION_ACK');
  const onRequest = async () => {
    for (let i = 0; i < items.length; i++) {
      const req = await next('MISSION_REQUEST_INT', (r) => r.seq === i);
      const [command, x, y, z] = items[req.seq];
      send('MISSION_ITEM_INT', { seq: req.seq, command, x, y, z, frame: 3, autocontinue: 1, missionType: 0 });
    }
  };
  const served = onRequest();
  send('MISSION_COUNT', { count: items.length, missionType: 0 });
  await served;
  assert.strictEqual((await ack).type, 0);
  const count = next('MISSION_COUNT');
  send('MISSION_REQUEST_LIST', { missionType: 0 });
  assert.strictEqual((await count).count, 3);
  for (let i = 0; i < items.length; i++) {
    const item = next('MISSION_ITEM_INT', (m) => m.seq === i);
    send('MISSION_REQUEST_INT', { seq: i, missionType: 0 });
    const m = await item;
    assert.deepStrictEqual([m.command, m.x, m.y, m.z], items[i]);
  }
  send('MISSION_ACK', { type: 0, missionType: 0 });

  // mode change and arming show in the heartbeat
  assert.strictEqual(await command(176, 1, 4), 0); // DO_SET_MODE GUIDED
  assert.strictEqual(await command(400, 1), 0); // arm
  await next('HEARTBEAT', (h) => h.customMode === 4 && (h.baseMode & 128) !== 0);

  // the parameter-file probe over MAVFTP is refused with FileNotFound
  const ftp = next('FILE_TRANSFER_PROTOCOL');
  const payload = Array(251).fill(0);
  payload[3] = 4; payload[4] = 16;
  Buffer.from('@PARAM/param.pck').forEach((b, i) => { payload[12 + i] = b; });
  send('FILE_TRANSFER_PROTOCOL', { payload });
  const nak = (await ftp).payload;
  assert.deepStrictEqual([nak[3], nak[5], nak[12]], [129, 4, 10]);

  // log list and download
  const entry = next('LOG_ENTRY');
  send('LOG_REQUEST_LIST', { start: 0, end: 0xffff });
  const e = await entry;
  assert.deepStrictEqual([e.id, e.numLogs, e.size], [1, 1, logBytes.length]);
  const got = Buffer.alloc(logBytes.length);
  let received = 0;
  const done = next('LOG_DATA', (d) => {
    Buffer.from(d.data.slice(0, d.count)).copy(got, d.ofs);
    received += d.count;
    return received >= logBytes.length;
  });
  send('LOG_REQUEST_DATA', { id: 1, ofs: 0, count: 0xffffffff });
  await done;
  assert.ok(got.equals(logBytes));
  send('LOG_REQUEST_END', {});
});
