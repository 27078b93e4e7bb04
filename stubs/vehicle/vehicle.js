// Stand-in for a real vehicle and its autopilot (ArduPilot-style multicopter: MAV_AUTOPILOT_ARDUPILOTMEGA,
// MAV_TYPE_QUADROTOR, system 1 component 1), so GcsX can be run and tested without hardware or a simulator.
// Everything it sends is computed from what it receives and from a simple motion model: telemetry at the
// requested rates, parameters (params.js; a reboot after FORMAT_VERSION 0 restores its defaults),
// missions/fence/rally, commands with COMMAND_ACK, calibrations, DataFlash log download, MAVFTP (the one
// file @PARAM/param.pck, the packed parameter list; other paths NAK FileNotFound), RTCM injection and
// ADS-B traffic (ADSB_VEHICLE for two aircraft circling home).
//
//   node vehicle.js [--port 5762] [--host 127.0.0.1] [--udp 127.0.0.1:14550|off] [--home lat,lon,alt] [--heading DEG] [--logs DIR]
//
//   --port   TCP port to listen on (GCS connects as client; 0 = any free port, printed on start)
//   --host   address the TCP server and the UDP socket bind to
//   --udp    where to send UDP telemetry (replies go to whoever sent); "off" disables UDP
//   --home   start/home location: latitude,longitude,altitude AMSL in metres
//   --heading  initial heading (yaw) in degrees
//   --logs   folder whose *.bin DataFlash files are served by LOG_REQUEST_LIST/LOG_REQUEST_DATA
'use strict';
const net = require('net');
const dgram = require('dgram');
const fs = require('fs');
const path = require('path');
const { PassThrough } = require('stream');
const { MavLinkPacketSplitter, MavLinkPacketParser, MavLinkProtocolV1, MavLinkProtocolV2,
  minimal, common, ardupilotmega, standard } = require('node-mavlink');
const PARAM_TABLE = require('./params');

const SYSID = 1, COMPID = 1;
const REGISTRY = { ...minimal.REGISTRY, ...common.REGISTRY, ...ardupilotmega.REGISTRY, ...standard.REGISTRY };
const CLASS = {};
for (const c of Object.values(REGISTRY)) CLASS[c.MSG_NAME] = c;
const PROTO1 = new MavLinkProtocolV1(SYSID, COMPID), PROTO2 = new MavLinkProtocolV2(SYSID, COMPID);

const RESULT = { ACCEPTED: 0, TEMPORARILY_REJECTED: 1, DENIED: 2, UNSUPPORTED: 3, FAILED: 4 };
const SEV = { CRITICAL: 2, WARNING: 4, INFO: 6 };
const MODES = { 0: 'STABILIZE', 1: 'ACRO', 2: 'ALT_HOLD', 3: 'AUTO', 4: 'GUIDED', 5: 'LOITER', 6: 'RTL', 7: 'CIRCLE',
  9: 'LAND', 11: 'DRIFT', 13: 'SPORT', 14: 'FLIP', 15: 'AUTOTUNE', 16: 'POSHOLD', 17: 'BRAKE', 18: 'THROW',
  19: 'AVOID_ADSB', 20: 'GUIDED_NOGPS', 21: 'SMART_RTL', 22: 'FLOWHOLD', 23: 'FOLLOW', 24: 'ZIGZAG',
  25: 'SYSTEMID', 26: 'AUTOROTATE', 27: 'AUTO_RTL' };
const AUTO = 3, GUIDED = 4, RTL = 6, LAND = 9;
const NOT_ARMABLE = [AUTO, RTL, LAND, 21, 27];
const FORCE = 21196; // magic param2 of COMPONENT_ARM_DISARM that skips the checks
const ACCEL_POS = ['', 'level', 'on its LEFT side', 'on its RIGHT side', 'nose DOWN', 'nose UP', 'on its BACK'];
const ACCELCAL_SUCCESS = 16777215;

// ---------------------------------------------------------------- options
function parseArgs(argv) {
  const o = { port: 5762, host: '127.0.0.1', udp: '127.0.0.1:14550', home: [-35.363261, 149.16523, 584], heading: 0,
    logs: path.join(__dirname, 'logs') };
  for (let i = 0; i < argv.length; i++) {
    const a = argv[i], v = argv[++i];
    if (a === '--port') o.port = Number(v);
    else if (a === '--host') o.host = v;
    else if (a === '--udp') o.udp = v;
    else if (a === '--home') o.home = v.split(',').map(Number);
    else if (a === '--heading') o.heading = Number(v);
    else if (a === '--logs') o.logs = path.resolve(v);
    else throw new Error(`unknown option ${a} (see the top of vehicle.js)`);
  }
  if (o.home.length !== 3 || o.home.some((x) => !Number.isFinite(x))) throw new Error('--home needs lat,lon,alt');
  if (!Number.isFinite(o.heading)) throw new Error('--heading needs degrees');
  return o;
}
const opts = parseArgs(process.argv.slice(2));

// ---------------------------------------------------------------- encoding
const RANGE = { char: [0, 255], int8_t: [-128, 127], uint8_t: [0, 255], int16_t: [-32768, 32767],
  uint16_t: [0, 65535], int32_t: [-2147483648, 2147483647], uint32_t: [0, 4294967295] };
function fit(type, v) {
  if (type === 'uint64_t' || type === 'int64_t') return typeof v === 'bigint' ? v : BigInt(Math.round(Number(v) || 0));
  const r = RANGE[type];
  if (!r) return v;
  const n = Math.round(Number(v));
  return Number.isFinite(n) ? Math.min(r[1], Math.max(r[0], n)) : 0;
}
function make(name, fields) {
  const msg = Object.assign(new CLASS[name](), fields);
  for (const f of CLASS[name].FIELDS) {
    if (f.type === 'char[]') continue;
    if (f.type.endsWith('[]')) {
      const base = f.type.slice(0, -2), v = msg[f.name] || [];
      msg[f.name] = Array.from({ length: f.length }, (_, i) => fit(base, v[i] ?? 0));
    } else msg[f.name] = fit(f.type, msg[f.name]);
  }
  return msg;
}

// ---------------------------------------------------------------- links
const links = new Set();
class Link {
  constructor(write) { this.write = write; this.seq = 0; this.v2 = false; this.paramQueue = []; this.logXfer = null; }
  send(msg) { // MAVLink 2 once the peer has spoken it (and for ids v1 cannot carry), MAVLink 1 otherwise
    const v2 = this.v2 || msg.constructor.MSG_ID > 255;
    this.write((v2 ? PROTO2 : PROTO1).serialize(msg, this.seq));
    this.seq = (this.seq + 1) & 255;
  }
}
function attach(link, input) {
  links.add(link);
  input.pipe(new MavLinkPacketSplitter()).pipe(new MavLinkPacketParser()).on('data', (pkt) => receive(pkt, link));
}
const broadcast = (msg) => { for (const l of links) l.send(msg); };
const text = (sev, s) => broadcast(make('STATUSTEXT', { severity: sev, text: s.slice(0, 50) }));

// ---------------------------------------------------------------- parameters
const params = PARAM_TABLE.map(([id, value, type]) => ({ id, value, type }));
const paramIndex = new Map(params.map((p, i) => [p.id, i]));
const TYPE_RANGE = { 1: [0, 255], 2: [-128, 127], 3: [0, 65535], 4: [-32768, 32767], 5: [0, 4294967295], 6: [-2147483648, 2147483647] };
const P = (id) => params[paramIndex.get(id)]?.value ?? 0;
const paramValue = (i) => make('PARAM_VALUE', { paramId: params[i].id, paramValue: params[i].value,
  paramType: params[i].type, paramCount: params.length, paramIndex: i });
function setParam(id, value) {
  const i = paramIndex.get(id);
  if (i === undefined || !Number.isFinite(value)) return false;
  const r = TYPE_RANGE[params[i].type];
  params[i].value = r ? Math.min(r[1], Math.max(r[0], Math.round(value))) : Math.fround(value);
  broadcast(paramValue(i));
  return true;
}

// ---------------------------------------------------------------- state
const [homeLat, homeLon, homeAlt] = opts.home;
const DEFAULT_RATES = { HEARTBEAT: 1000, HOME_POSITION: 1000 };
for (const n of ['SYS_STATUS', 'ATTITUDE', 'GLOBAL_POSITION_INT', 'GPS_RAW_INT', 'GPS2_RAW', 'GPS_STATUS', 'VFR_HUD',
  'BATTERY_STATUS', 'RC_CHANNELS', 'SERVO_OUTPUT_RAW', 'EKF_STATUS_REPORT', 'VIBRATION', 'MISSION_CURRENT']) DEFAULT_RATES[n] = 250;
// REQUEST_DATA_STREAM groups, as the autopilot files its messages
const STREAMS = { 1: ['RAW_IMU', 'SCALED_IMU2', 'SCALED_IMU3'],
  2: ['SYS_STATUS', 'MISSION_CURRENT', 'GPS_RAW_INT', 'GPS2_RAW', 'GPS_STATUS'],
  3: ['SERVO_OUTPUT_RAW', 'RC_CHANNELS'], 6: ['GLOBAL_POSITION_INT'], 10: ['ATTITUDE'], 11: ['VFR_HUD'],
  12: ['BATTERY_STATUS', 'EKF_STATUS_REPORT', 'VIBRATION', 'HOME_POSITION', 'GIMBAL_DEVICE_ATTITUDE_STATUS'] };

const S = {
  boot: Date.now(), silentUntil: 0, rebooting: false, last: Date.now(),
  armed: false, mode: 0, lat: homeLat, lon: homeLon, alt: 0, vn: 0, ve: 0, vd: 0, heading: ((opts.heading % 360) + 360) % 360, throttle: 0,
  home: { lat: homeLat, lon: homeLon, alt: homeAlt }, target: null, speed: null, rtl: null, missionSeq: 0,
  consumedMah: 0, current: 0, rc: {}, mount: { roll: 0, pitch: 0, yaw: 0, mode: 3, sys: 0, comp: 0 },
  rtcm: { count: 0, bytes: 0, lastAt: 0, reported: 0, reportAt: 0 }, rebootNeeded: null,
  accelCal: null, magCal: null, compassMot: null, motorTest: null, upload: null, logsErased: false,
  missions: { 0: [], 1: [], 2: [] }, intervals: { ...DEFAULT_RATES }, due: {}, adsbDue: 0,
};
S.mount.mode = P('MNT1_DEFLT_MODE');
const now = () => Date.now();
const bootMs = () => now() - S.boot;
const flying = () => S.alt > 0.3;

// ---------------------------------------------------------------- geometry
const R_EARTH = 6378137;
function offsetNE(lat1, lon1, lat2, lon2) {
  const n = (lat2 - lat1) * Math.PI / 180 * R_EARTH;
  const e = (lon2 - lon1) * Math.PI / 180 * R_EARTH * Math.cos(lat1 * Math.PI / 180);
  return [n, e];
}
function moveNE(n, e) {
  S.lat += n / R_EARTH * 180 / Math.PI;
  S.lon += e / (R_EARTH * Math.cos(S.lat * Math.PI / 180)) * 180 / Math.PI;
}
const wrap360 = (d) => ((d % 360) + 360) % 360;
function quat(roll, pitch, yaw) {
  const [cr, sr, cp, sp, cy, sy] = [roll, roll, pitch, pitch, yaw, yaw].map((a, i) => (i % 2 ? Math.sin(a / 2) : Math.cos(a / 2)));
  return [cr * cp * cy + sr * sp * sy, sr * cp * cy - cr * sp * sy, cr * sp * cy + sr * cp * sy, cr * cp * sy - sr * sp * cy];
}

// ---------------------------------------------------------------- motion model
function physics(dt) {
  const hs = S.speed ?? P('WPNAV_SPEED') / 100, up = P('WPNAV_SPEED_UP') / 100;
  let tgt = null, descend = false;
  if (!S.armed) {
    if (flying()) descend = true; // unpowered: falls
  } else if (!S.motorTest && !S.compassMot) {
    if (S.mode === GUIDED) tgt = S.target;
    else if (S.mode === AUTO) ({ tgt, descend } = autoStep());
    else if (S.mode === RTL) ({ tgt, descend } = rtlStep());
    else if (S.mode === LAND) descend = true;
  }
  let dn = 0, de = 0, dz = 0;
  if (tgt) {
    const [n, e] = offsetNE(S.lat, S.lon, tgt.lat, tgt.lon), d = Math.hypot(n, e);
    if (S.alt > 1 && d > 0.05) {
      const step = Math.min(d, hs * dt);
      dn = n / d * step; de = e / d * step;
      S.heading = wrap360(Math.atan2(e, n) * 180 / Math.PI);
    }
    dz = Math.max(-P('WPNAV_SPEED_DN') / 100 * dt, Math.min(up * dt, tgt.alt - S.alt));
  } else if (descend) {
    const rate = !S.armed ? 10 : S.alt > 10 ? P('WPNAV_SPEED_DN') / 100 : P('LAND_SPEED') / 100;
    dz = -Math.min(S.alt, rate * dt);
  }
  moveNE(dn, de);
  S.alt = Math.max(0, S.alt + dz);
  S.vn = dn / dt; S.ve = de / dt; S.vd = -dz / dt;
  if (descend && S.armed && S.alt <= 0) disarm('Disarming motors');
  // throttle (0..1) and battery
  const hover = P('MOT_THST_HOVER');
  S.throttle = !S.armed ? 0 : S.compassMot ? compassMotThrottle() : flying() || dz > 0 ? Math.min(1, hover - S.vd * 0.05) : P('MOT_SPIN_ARM');
  S.current = 0.6 + 40 * Math.pow(S.throttle, 1.5);
  S.consumedMah += S.current * dt / 3.6;
}
const reached = (t, radius = Math.max(1, P('WPNAV_RADIUS') / 100)) =>
  Math.hypot(...offsetNE(S.lat, S.lon, t.lat, t.lon)) < radius && Math.abs(t.alt - S.alt) < 0.5;
function autoStep() {
  const items = S.missions[0];
  while (S.missionSeq < items.length) {
    const it = items[S.missionSeq];
    const pos = { lat: it.x ? it.x / 1e7 : S.lat, lon: it.y ? it.y / 1e7 : S.lon, alt: it.z };
    if ([16, 17, 18, 19, 31, 82].includes(it.command)) { // waypoint, loiters, spline
      if (!reached(pos)) return { tgt: pos };
    } else if (it.command === 22) { // takeoff
      if (S.alt < it.z - 0.3) return { tgt: { lat: S.lat, lon: S.lon, alt: it.z } };
    } else if (it.command === 21) { // land
      if (!reached({ ...pos, alt: S.alt }, 0.2)) return { tgt: { ...pos, alt: S.alt } };
      return { descend: true };
    } else if (it.command === 20) { // return to launch
      setMode(RTL);
      return {};
    }
    S.missionSeq++;
  }
  return {};
}
function rtlStep() {
  const r = S.rtl;
  if (r.phase === 0 && Math.abs(S.alt - r.alt) < 0.3) r.phase = 1;
  if (r.phase === 1 && reached({ ...S.home, alt: r.alt }, 0.2)) r.phase = 2;
  if (r.phase === 0) return { tgt: { lat: S.lat, lon: S.lon, alt: r.alt } };
  if (r.phase === 1) return { tgt: { lat: S.home.lat, lon: S.home.lon, alt: r.alt } };
  return { descend: true };
}

// ---------------------------------------------------------------- arming and modes
function preArmFailure() {
  if (S.accelCal) return 'PreArm: Accel calibration running';
  if (S.magCal) return 'PreArm: Compass calibration running';
  if (S.rebootNeeded) return `PreArm: ${S.rebootNeeded} requires reboot`;
  return null;
}
function arm(force) {
  if (S.armed) return RESULT.ACCEPTED;
  const why = force ? null : NOT_ARMABLE.includes(S.mode) ? 'Arm: Mode not armable' : P('ARMING_CHECK') ? preArmFailure() : null;
  if (why) { text(SEV.CRITICAL, why); return RESULT.FAILED; }
  S.armed = true;
  if (S.mode === GUIDED) S.target = { lat: S.lat, lon: S.lon, alt: S.alt };
  text(SEV.INFO, 'Arming motors');
  return RESULT.ACCEPTED;
}
function disarm(why) {
  if (!S.armed) return;
  S.armed = false;
  text(SEV.INFO, why);
}
function setMode(m) {
  if (!(m in MODES)) return RESULT.FAILED;
  if (m === AUTO && S.missions[0].length < 2) { text(SEV.WARNING, 'Mode change to AUTO failed: no mission'); return RESULT.FAILED; }
  if (m === S.mode) return RESULT.ACCEPTED;
  S.mode = m;
  S.target = { lat: S.lat, lon: S.lon, alt: S.alt };
  if (m === AUTO) S.missionSeq = 1;
  if (m === RTL) S.rtl = { phase: flying() ? 0 : 2, alt: Math.max(S.alt, P('RTL_ALT') / 100) };
  text(SEV.INFO, `Mode ${MODES[m]}`);
  return RESULT.ACCEPTED;
}

// ---------------------------------------------------------------- outputs and sensors
function rcIn(ch) {
  const o = S.rc[ch];
  if (o && now() - o.at < P('RC_OVERRIDE_TIME') * 1000) return o.value;
  return ch === P('RCMAP_THROTTLE') ? P(`RC${ch}_MIN`) : ch <= 16 ? P(`RC${ch}_TRIM`) : 0;
}
const QUAD_X_ORDER = [1, 4, 2, 3]; // motor test order A..D -> motor number
function motorChannel(order) {
  const motor = P('FRAME_CLASS') === 1 && P('FRAME_TYPE') === 1 ? QUAD_X_ORDER[order - 1] ?? order : order;
  for (let c = 1; c <= 16; c++) if (P(`SERVO${c}_FUNCTION`) === 32 + motor) return c;
  return 0;
}
function servoOutputs() {
  const lo = P('MOT_PWM_MIN'), hi = P('MOT_PWM_MAX'), out = [];
  const mt = S.motorTest;
  let testCh = 0, testPwm = lo;
  if (mt) {
    const el = (now() - mt.start) / 1000, k = Math.floor(el / (mt.timeout * 1.5));
    if (el - k * mt.timeout * 1.5 < mt.timeout) {
      testCh = motorChannel(mt.seq + k);
      testPwm = mt.type === 1 ? mt.value : mt.type === 2 ? rcIn(3) : lo + mt.value / 100 * (hi - lo);
    }
  }
  for (let c = 1; c <= 16; c++) {
    const f = P(`SERVO${c}_FUNCTION`);
    if (f >= 33 && f <= 44) out.push(mt ? (c === testCh ? testPwm : lo) : S.armed ? lo + S.throttle * (hi - lo) + (c % 2 ? 4 : -4) : lo);
    else out.push(f === 0 ? 0 : P(`SERVO${c}_TRIM`));
  }
  return out;
}
function sensorBits() {
  const mag = P('COMPASS_ENABLE') && (P('COMPASS_DEV_ID') || P('COMPASS_DEV_ID2') || P('COMPASS_DEV_ID3')) ? 0x4 : 0;
  const present = 0x1 | 0x2 | mag | 0x8 | 0x20 | 0x400 | 0x800 | 0x1000 | 0x2000 | 0x4000 | 0x8000 | 0x10000 | 0x200000
    | (P('BATT_MONITOR') ? 0x2000000 : 0) | 0x10000000;
  const enabled = present & ~(P('BRD_SAFETY_DEFLT') ? 0x8000 : 0);
  const health = present & ~(preArmFailure() ? 0x10000000 : 0);
  return { present, enabled, health };
}
function magField(compass) { // body-frame field in mGauss as the sensor reads it (offsets not yet removed)
  let [x, y, z] = [220, 20, 420];
  const yaw = -S.heading * Math.PI / 180;
  [x, y] = [x * Math.cos(yaw) - y * Math.sin(yaw), x * Math.sin(yaw) + y * Math.cos(yaw)];
  if (S.magCal) { // the operator turns the vehicle about every axis
    const a = (now() - S.magCal.start) / 1000 * 0.9, b = a * 0.41;
    [x, y] = [x * Math.cos(a) - y * Math.sin(a), x * Math.sin(a) + y * Math.cos(a)];
    [y, z] = [y * Math.cos(b) - z * Math.sin(b), y * Math.sin(b) + z * Math.cos(b)];
  }
  const o = compass === 1 ? 'COMPASS_OFS' : `COMPASS_OFS${compass}`;
  return [x - P(`${o}_X`), y - P(`${o}_Y`), z - P(`${o}_Z`)];
}
const batteryVolts = () => {
  const left = Math.max(0, 1 - S.consumedMah / Math.max(1, P('BATT_CAPACITY')));
  return 14.0 + 2.8 * left - S.current * 0.012;
};
const batteryPct = () => Math.round(Math.max(0, 100 - 100 * S.consumedMah / Math.max(1, P('BATT_CAPACITY'))));
const gpsFix = () => (now() - S.rtcm.lastAt < 5000 ? 6 : 3); // RTK fixed while corrections flow
const usec = () => BigInt(now()) * 1000n;

// message builders: name -> () => message (or null when the vehicle has no such thing)
const BUILD = {
  HEARTBEAT: () => make('HEARTBEAT', {
    type: { 2: 13, 3: 14, 4: 14, 5: 13, 6: 4, 7: 15, 11: 4, 13: 4 }[P('FRAME_CLASS')] ?? 2, autopilot: 3,
    baseMode: 1 | 16 | 64 | ([AUTO, GUIDED, RTL, LAND].includes(S.mode) ? 8 : 0) | (S.armed ? 128 : 0),
    customMode: S.mode, systemStatus: S.armed ? 4 : 3, mavlinkVersion: 3 }),
  SYS_STATUS: () => {
    const b = sensorBits();
    return make('SYS_STATUS', { onboardControlSensorsPresent: b.present, onboardControlSensorsEnabled: b.enabled,
      onboardControlSensorsHealth: b.health, load: 180 + S.throttle * 100, voltageBattery: P('BATT_MONITOR') ? batteryVolts() * 1000 : 0,
      currentBattery: P('BATT_MONITOR') ? S.current * 100 : -1, batteryRemaining: P('BATT_MONITOR') ? batteryPct() : -1 });
  },
  ATTITUDE: () => {
    const h = S.heading * Math.PI / 180, fwd = S.vn * Math.cos(h) + S.ve * Math.sin(h), side = -S.vn * Math.sin(h) + S.ve * Math.cos(h);
    return make('ATTITUDE', { timeBootMs: bootMs(), roll: side * 0.02, pitch: -fwd * 0.02, yaw: h > Math.PI ? h - 2 * Math.PI : h });
  },
  GLOBAL_POSITION_INT: () => make('GLOBAL_POSITION_INT', { timeBootMs: bootMs(), lat: S.lat * 1e7, lon: S.lon * 1e7,
    alt: (S.home.alt + S.alt) * 1000, relativeAlt: S.alt * 1000, vx: S.vn * 100, vy: S.ve * 100, vz: S.vd * 100, hdg: S.heading * 100 }),
  GPS_RAW_INT: () => make('GPS_RAW_INT', { timeUsec: usec(), lat: S.lat * 1e7, lon: S.lon * 1e7, alt: (S.home.alt + S.alt) * 1000,
    eph: 70, epv: 110, vel: Math.hypot(S.vn, S.ve) * 100, cog: wrap360(Math.atan2(S.ve, S.vn) * 180 / Math.PI) * 100,
    fixType: gpsFix(), satellitesVisible: 16, altEllipsoid: (S.home.alt + S.alt + 22) * 1000, hAcc: 400, vAcc: 700, velAcc: 150 }),
  GPS2_RAW: () => (P('GPS2_TYPE') ? make('GPS2_RAW', { timeUsec: usec(), lat: S.lat * 1e7, lon: S.lon * 1e7,
    alt: (S.home.alt + S.alt) * 1000, eph: 80, epv: 130, vel: Math.hypot(S.vn, S.ve) * 100, cog: 0, fixType: 3,
    satellitesVisible: 14, dgpsNumch: 0, dgpsAge: 0 }) : null),
  GPS_STATUS: () => make('GPS_STATUS', { satellitesVisible: 16,
    satellitePrn: Array.from({ length: 16 }, (_, i) => [2, 5, 7, 9, 13, 15, 18, 20, 24, 27, 30, 68, 70, 75, 84, 196][i]),
    satelliteUsed: Array(16).fill(1), satelliteElevation: Array.from({ length: 16 }, (_, i) => 15 + (i * 37) % 70),
    satelliteAzimuth: Array.from({ length: 16 }, (_, i) => (i * 113) % 256),
    satelliteSnr: Array.from({ length: 16 }, (_, i) => 30 + (i * 7) % 16) }),
  VFR_HUD: () => make('VFR_HUD', { airspeed: Math.hypot(S.vn, S.ve), groundspeed: Math.hypot(S.vn, S.ve),
    alt: S.home.alt + S.alt, climb: -S.vd, heading: Math.round(S.heading) % 360, throttle: S.throttle * 100 }),
  BATTERY_STATUS: () => (P('BATT_MONITOR') ? make('BATTERY_STATUS', { id: 0, batteryFunction: 0, type: 1, temperature: 32767,
    voltages: [batteryVolts() * 1000, ...Array(9).fill(65535)], currentBattery: S.current * 100, currentConsumed: S.consumedMah,
    energyConsumed: S.consumedMah * 15.4 * 0.036, batteryRemaining: batteryPct(), chargeState: 1 }) : null),
  RC_CHANNELS: () => {
    const f = { timeBootMs: bootMs(), chancount: 16, rssi: 255 };
    for (let c = 1; c <= 18; c++) f[`chan${c}Raw`] = rcIn(c);
    return make('RC_CHANNELS', f);
  },
  SERVO_OUTPUT_RAW: () => {
    const f = { timeUsec: (bootMs() * 1000) % 4294967296, port: 0 };
    servoOutputs().forEach((v, i) => { f[`servo${i + 1}Raw`] = v; });
    return make('SERVO_OUTPUT_RAW', f);
  },
  EKF_STATUS_REPORT: () => make('EKF_STATUS_REPORT', { velocityVariance: 0.03, posHorizVariance: 0.02, posVertVariance: 0.04,
    compassVariance: 0.01, terrainAltVariance: 0, flags: 0x37f }),
  VIBRATION: () => make('VIBRATION', { timeUsec: usec(), vibrationX: S.armed ? 4 + S.throttle * 6 : 0.3,
    vibrationY: S.armed ? 4.5 + S.throttle * 6 : 0.3, vibrationZ: S.armed ? 7 + S.throttle * 8 : 0.4 }),
  HOME_POSITION: () => make('HOME_POSITION', { latitude: S.home.lat * 1e7, longitude: S.home.lon * 1e7,
    altitude: S.home.alt * 1000, q: [1, 0, 0, 0], timeUsec: usec() }),
  MISSION_CURRENT: () => {
    const n = S.missions[0].length;
    return make('MISSION_CURRENT', { seq: S.missionSeq, total: n, missionMode: S.mode === AUTO ? 1 : 0,
      missionState: n === 0 ? 1 : S.mode !== AUTO ? 2 : S.missionSeq >= n ? 5 : 3 });
  },
  RAW_IMU: () => { const m = magField(1); return make('RAW_IMU', { timeUsec: usec(), zacc: -1000, xmag: m[0], ymag: m[1], zmag: m[2] }); },
  SCALED_IMU2: () => {
    const m = magField(2);
    return make('SCALED_IMU2', { timeBootMs: bootMs(), zacc: -1000, xmag: m[0], ymag: m[1], zmag: m[2] });
  },
  SCALED_IMU3: () => (P('COMPASS_DEV_ID3') || P('INS_ACC3_ID') ? make('SCALED_IMU3', { timeBootMs: bootMs(), zacc: -1000,
    ...Object.fromEntries(['xmag', 'ymag', 'zmag'].map((k, i) => [k, magField(3)[i]])) }) : null),
  AUTOPILOT_VERSION: () => make('AUTOPILOT_VERSION', {
    capabilities: BigInt(1 | 2 | 4 | 8 | 32 | 256 | 4096 | 8192 | 16384 | 32768),
    flightSwVersion: (4 << 24) | (5 << 16) | (7 << 8) | 255, middlewareSwVersion: 0, osSwVersion: 0, boardVersion: 9 << 16,
    flightCustomVersion: [...Buffer.from('5d1c2a7b')], vendorId: 0x1209, productId: 0x5741, uid: 0x3a0021000d513333n }),
  GIMBAL_MANAGER_INFORMATION: () => (P('MNT1_TYPE') ? make('GIMBAL_MANAGER_INFORMATION', { timeBootMs: bootMs(),
    capFlags: 1 | 2 | 32 | 64 | 128 | 256 | 512 | 1024, gimbalDeviceId: 1,
    rollMin: P('MNT1_ROLL_MIN') * Math.PI / 180, rollMax: P('MNT1_ROLL_MAX') * Math.PI / 180,
    pitchMin: P('MNT1_PITCH_MIN') * Math.PI / 180, pitchMax: P('MNT1_PITCH_MAX') * Math.PI / 180,
    yawMin: P('MNT1_YAW_MIN') * Math.PI / 180, yawMax: P('MNT1_YAW_MAX') * Math.PI / 180 }) : null),
  GIMBAL_MANAGER_STATUS: () => (P('MNT1_TYPE') ? make('GIMBAL_MANAGER_STATUS', { timeBootMs: bootMs(), flags: mountFlags(),
    gimbalDeviceId: 1, primaryControlSysid: S.mount.sys, primaryControlCompid: S.mount.comp }) : null),
  GIMBAL_DEVICE_ATTITUDE_STATUS: () => (P('MNT1_TYPE') ? make('GIMBAL_DEVICE_ATTITUDE_STATUS', { timeBootMs: bootMs(),
    q: quat(S.mount.roll * Math.PI / 180, S.mount.pitch * Math.PI / 180, S.mount.yaw * Math.PI / 180),
    angularVelocityX: NaN, angularVelocityY: NaN, angularVelocityZ: NaN, flags: mountFlags(), gimbalDeviceId: 1 }) : null),
  MOUNT_ORIENTATION: () => (P('MNT1_TYPE') ? make('MOUNT_ORIENTATION', { timeBootMs: bootMs(), roll: S.mount.roll,
    pitch: S.mount.pitch, yaw: S.mount.yaw, yawAbsolute: wrap360(S.heading + S.mount.yaw) }) : null),
};
const BUILD_BY_ID = Object.fromEntries(Object.keys(BUILD).map((n) => [CLASS[n].MSG_ID, n]));
const mountFlags = () => (S.mount.mode === 0 ? 1 : S.mount.mode === 1 ? 2 : 0) | 8 | 32; // retract / neutral, pitch lock, yaw in vehicle frame

// ---------------------------------------------------------------- receiving
function receive(pkt, link) {
  if (now() < S.silentUntil) return; // rebooting
  const clazz = REGISTRY[pkt.header.msgid];
  if (!clazz) return;
  if (pkt.protocol instanceof MavLinkProtocolV2) link.v2 = true;
  const m = pkt.protocol.data(pkt.payload, clazz);
  if (m.targetSystem !== undefined && m.targetSystem !== 0 && m.targetSystem !== SYSID) return;
  if (m.targetComponent !== undefined && m.targetComponent !== 0 && m.targetComponent !== COMPID) return;
  const h = HANDLE[clazz.MSG_NAME];
  if (h) h(m, { sys: pkt.header.sysid, comp: pkt.header.compid, link });
}
const reply = (from, msg) => from.link.send(msg);
const ack = (from, command, result) => reply(from, make('COMMAND_ACK', { command, result, targetSystem: from.sys, targetComponent: from.comp }));
const missionAck = (from, type, result) => reply(from, make('MISSION_ACK',
  { targetSystem: from.sys, targetComponent: from.comp, type: result, missionType: type }));
const requestItem = (u) => reply(u.from, make('MISSION_REQUEST_INT',
  { seq: u.next, targetSystem: u.from.sys, targetComponent: u.from.comp, missionType: u.type }));

const HANDLE = {
  PARAM_REQUEST_LIST: (m, from) => { from.link.paramQueue = params.map((_, i) => i); },
  PARAM_REQUEST_READ: (m, from) => {
    const i = m.paramIndex >= 0 ? m.paramIndex : paramIndex.get(m.paramId);
    if (i !== undefined && i < params.length) reply(from, paramValue(i));
  },
  PARAM_SET: (m) => setParam(m.paramId, m.paramValue),

  MISSION_COUNT: (m, from) => {
    if (!(m.missionType in S.missions)) return missionAck(from, m.missionType, 3); // MAV_MISSION_UNSUPPORTED
    if (m.count === 0) { S.missions[m.missionType] = []; S.upload = null; return missionAck(from, m.missionType, 0); }
    S.upload = { type: m.missionType, count: m.count, items: [], next: 0, from, at: now(), tries: 0 };
    requestItem(S.upload);
  },
  MISSION_ITEM_INT: (m, from) => {
    const u = S.upload;
    if (!u || m.missionType !== u.type) return;
    if (m.seq === u.next) {
      const { seq, frame, command, current, autocontinue, param1, param2, param3, param4, x, y, z } = m;
      u.items.push({ seq, frame, command, current, autocontinue, param1, param2, param3, param4, x, y, z });
      u.next++; u.at = now(); u.tries = 0;
    }
    if (u.next < u.count) return requestItem(u);
    S.missions[u.type] = u.items;
    S.upload = null;
    if (u.type === 0 && S.missionSeq >= u.items.length) S.missionSeq = 0;
    missionAck(from, u.type, 0);
  },
  MISSION_ACK: (m) => { if (S.upload && m.missionType === S.upload.type) S.upload = null; }, // GCS cancelled its upload
  MISSION_REQUEST_LIST: (m, from) => reply(from, make('MISSION_COUNT', { count: (S.missions[m.missionType] || []).length,
    targetSystem: from.sys, targetComponent: from.comp, missionType: m.missionType })),
  MISSION_REQUEST_INT: (m, from) => {
    const it = (S.missions[m.missionType] || [])[m.seq];
    if (!it) return missionAck(from, m.missionType, 13); // MAV_MISSION_INVALID_SEQUENCE
    reply(from, make('MISSION_ITEM_INT', { ...it, targetSystem: from.sys, targetComponent: from.comp, missionType: m.missionType }));
  },
  MISSION_CLEAR_ALL: (m, from) => {
    for (const t of Object.keys(S.missions)) if (m.missionType === 255 || Number(t) === m.missionType) S.missions[t] = [];
    S.missionSeq = 0;
    missionAck(from, m.missionType, 0);
  },

  COMMAND_LONG: (m, from) => command(m.command, [m._param1, m._param2, m._param3, m._param4, m._param5, m._param6, m._param7], false, from),
  COMMAND_INT: (m, from) => command(m.command, [m._param1, m._param2, m._param3, m._param4, m._param5, m._param6, m._param7], true, from, m.frame),
  COMMAND_ACK: (m) => { if (m.command === 241 && S.compassMot) finishCompassMot(); }, // the GCS ends compassmot by acking it
  SET_MODE: (m, from) => ack(from, 11, m.baseMode & 1 ? setMode(m.customMode) : RESULT.UNSUPPORTED),
  REQUEST_DATA_STREAM: (m) => {
    const names = m.reqStreamId === 0 ? Object.values(STREAMS).flat() : STREAMS[m.reqStreamId] || [];
    for (const n of names) S.intervals[n] = m.startStop && m.reqMessageRate > 0 ? 1000 / m.reqMessageRate : 0;
  },
  SET_POSITION_TARGET_GLOBAL_INT: (m) => {
    if (S.mode !== GUIDED || (m.typeMask & 7) === 7) return;
    const amsl = m.coordinateFrame === 0 || m.coordinateFrame === 5;
    S.target = { lat: m.latInt / 1e7, lon: m.lonInt / 1e7, alt: amsl ? m.alt - S.home.alt : m.alt };
  },
  RC_CHANNELS_OVERRIDE: (m) => {
    for (let c = 1; c <= 18; c++) {
      const v = m[`chan${c}Raw`], release = c <= 8 ? v === 0 : v === 65534, ignore = c <= 8 ? v === 65535 : v === 0 || v === 65535;
      if (release) delete S.rc[c];
      else if (!ignore) S.rc[c] = { value: v, at: now() };
    }
  },
  GPS_RTCM_DATA: (m) => { S.rtcm.count++; S.rtcm.bytes += m.len; S.rtcm.lastAt = now(); },
  FILE_TRANSFER_PROTOCOL: (m, from) => ftp(m, from),
  LOG_REQUEST_LIST: (m, from) => {
    const logs = logList();
    if (!logs.length) return reply(from, make('LOG_ENTRY', { id: 0, numLogs: 0, lastLogNum: 0, size: 0, timeUtc: 0 }));
    for (let id = Math.max(1, m.start); id <= Math.min(m.end, logs.length); id++) {
      reply(from, make('LOG_ENTRY', { id, numLogs: logs.length, lastLogNum: logs.length, size: logs[id - 1].size, timeUtc: logs[id - 1].time }));
    }
  },
  LOG_REQUEST_DATA: (m, from) => {
    const log = logList()[m.id - 1];
    if (!log) return;
    const data = fs.readFileSync(log.file);
    from.link.logXfer = { id: m.id, data, ofs: m.ofs, end: Math.min(data.length, m.ofs + m.count) };
  },
  LOG_REQUEST_END: (m, from) => { from.link.logXfer = null; },
  LOG_ERASE: (m, from) => { S.logsErased = true; from.link.logXfer = null; },
};

// ---------------------------------------------------------------- commands
function command(cmd, p, isInt, from, frame) {
  // location in params 5-7 (COMMAND_INT: degE7 in its frame; COMMAND_LONG: degrees, altitude frame per command)
  const loc = (longFrame) => {
    const f = isInt ? frame : longFrame;
    return { lat: isInt ? p[4] / 1e7 : p[4], lon: isInt ? p[5] / 1e7 : p[5], alt: f === 0 || f === 5 ? p[6] - S.home.alt : p[6] };
  };
  const r = COMMANDS[cmd] ? COMMANDS[cmd](p, from, loc) : RESULT.UNSUPPORTED;
  if (r !== undefined) ack(from, cmd, r);
}
const COMMANDS = {
  400: (p) => { // COMPONENT_ARM_DISARM
    if (p[0] === 1) return arm(p[1] === FORCE);
    if (flying() && p[1] !== FORCE) return RESULT.FAILED;
    disarm('Disarming motors');
    return RESULT.ACCEPTED;
  },
  176: (p) => (p[0] & 1 ? setMode(Math.round(p[1])) : RESULT.UNSUPPORTED), // DO_SET_MODE
  22: (p) => { // NAV_TAKEOFF
    if (!S.armed || S.mode !== GUIDED || flying() || !(p[6] > 0)) return RESULT.FAILED;
    S.target = { lat: S.lat, lon: S.lon, alt: p[6] };
    return RESULT.ACCEPTED;
  },
  21: () => setMode(LAND), // NAV_LAND
  20: () => setMode(RTL), // NAV_RETURN_TO_LAUNCH
  192: (p, from, loc) => { // DO_REPOSITION
    if (S.mode !== GUIDED && !(p[1] & 1)) return RESULT.DENIED;
    if (setMode(GUIDED) !== RESULT.ACCEPTED) return RESULT.FAILED;
    const l = loc(6);
    S.target = { lat: l.lat || S.lat, lon: l.lon || S.lon, alt: Number.isFinite(l.alt) ? l.alt : S.alt };
    if (p[0] > 0) S.speed = p[0];
    return RESULT.ACCEPTED;
  },
  178: (p) => { if (p[1] > 0) S.speed = p[1]; return RESULT.ACCEPTED; }, // DO_CHANGE_SPEED
  179: (p, from, loc) => { // DO_SET_HOME: param1 1 = here; altitude 0 keeps the home altitude
    const l = loc(0);
    if (p[0] === 1) S.home = { lat: S.lat, lon: S.lon, alt: S.home.alt + S.alt };
    else if (Math.abs(l.lat) <= 90 && Math.abs(l.lon) <= 180 && (l.lat || l.lon)) {
      S.home = { lat: l.lat, lon: l.lon, alt: p[6] ? S.home.alt + l.alt : S.home.alt };
    }
    else return RESULT.FAILED;
    broadcast(BUILD.HOME_POSITION());
    return RESULT.ACCEPTED;
  },
  246: (p) => { // PREFLIGHT_REBOOT_SHUTDOWN
    if (S.armed) return RESULT.FAILED;
    if (p[0] !== 1 && p[0] !== 3) return RESULT.UNSUPPORTED;
    setTimeout(() => { S.silentUntil = now() + (p[0] === 3 ? 5000 : 2000); S.rebooting = true; }, 100);
    return RESULT.ACCEPTED;
  },
  203: (p) => (P('CAM1_TYPE') && p[4] === 1 ? RESULT.ACCEPTED : RESULT.FAILED), // DO_DIGICAM_CONTROL: shoot
  204: (p) => mount(() => { S.mount.mode = Math.round(p[0]); }), // DO_MOUNT_CONFIGURE
  205: (p) => mount(() => { // DO_MOUNT_CONTROL: pitch, roll, yaw in degrees, mode in param7
    S.mount.mode = Math.round(p[6]);
    if (S.mount.mode === 2) [S.mount.pitch, S.mount.roll, S.mount.yaw] = [p[0], p[1], p[2]];
    else [S.mount.pitch, S.mount.roll, S.mount.yaw] = [0, 0, 0];
  }),
  1000: (p) => mount(() => { // DO_GIMBAL_MANAGER_PITCHYAW
    if (p[4] & 3) { S.mount.mode = p[4] & 1 ? 0 : 1; S.mount.pitch = S.mount.yaw = 0; return; }
    S.mount.mode = 2;
    if (Number.isFinite(p[0])) S.mount.pitch = Math.max(P('MNT1_PITCH_MIN'), Math.min(P('MNT1_PITCH_MAX'), p[0]));
    if (Number.isFinite(p[1])) S.mount.yaw = Math.max(P('MNT1_YAW_MIN'), Math.min(P('MNT1_YAW_MAX'), p[1]));
  }),
  1001: (p, from) => mount(() => { // DO_GIMBAL_MANAGER_CONFIGURE: -2 take control, -3 release
    if (p[0] === -2) [S.mount.sys, S.mount.comp] = [from.sys, from.comp];
    else if (p[0] === -3 && S.mount.sys === from.sys) [S.mount.sys, S.mount.comp] = [0, 0];
    else if (p[0] >= 0) [S.mount.sys, S.mount.comp] = [p[0], p[1]];
    broadcast(BUILD.GIMBAL_MANAGER_STATUS());
  }),
  511: (p) => { // SET_MESSAGE_INTERVAL: -1 off, 0 default, else microseconds
    const name = BUILD_BY_ID[Math.round(p[0])];
    if (!name) return RESULT.FAILED;
    S.intervals[name] = p[1] < 0 ? 0 : p[1] === 0 ? DEFAULT_RATES[name] || 0 : p[1] / 1000;
    return RESULT.ACCEPTED;
  },
  512: (p, from) => { // REQUEST_MESSAGE
    const name = BUILD_BY_ID[Math.round(p[0])], msg = name && BUILD[name]();
    if (!msg) return RESULT.FAILED;
    reply(from, msg);
    return RESULT.ACCEPTED;
  },
  520: (p, from) => { reply(from, BUILD.AUTOPILOT_VERSION()); return RESULT.ACCEPTED; }, // REQUEST_AUTOPILOT_CAPABILITIES
  209: (p) => { // DO_MOTOR_TEST: order, throttle type, throttle, timeout s, motor count
    if (!(p[3] > 0)) { endMotorTest(); return RESULT.ACCEPTED; }
    if (flying()) { text(SEV.CRITICAL, 'Motor Test: vehicle not landed'); return RESULT.FAILED; }
    if (P('BRD_SAFETY_DEFLT')) { text(SEV.CRITICAL, 'Motor Test: Safety switch'); return RESULT.FAILED; }
    const armedHere = S.motorTest ? S.motorTest.armedHere : !S.armed;
    S.motorTest = { start: now(), seq: Math.round(p[0]), type: Math.round(p[1]), value: p[2], timeout: p[3],
      count: Math.max(1, Math.round(p[4])), armedHere };
    S.armed = true;
    return RESULT.ACCEPTED;
  },
  241: (p, from) => { // PREFLIGHT_CALIBRATION
    if (S.armed) return RESULT.FAILED;
    if (S.accelCal || S.magCal || S.compassMot) return RESULT.TEMPORARILY_REJECTED;
    if (p[5] === 1) { S.compassMot = { start: now(), maxCurrent: 0, sentAt: 0 }; S.armed = true; return undefined; } // acked when it ends
    if (p[4] === 1) { // 6-position accelerometer calibration
      S.accelCal = { pos: 1, from, collectUntil: 0 };
      setImmediate(() => accelPrompt(1));
      return RESULT.ACCEPTED;
    }
    if (p[4] === 2) { setParam('AHRS_TRIM_X', 0.002); setParam('AHRS_TRIM_Y', -0.003); return RESULT.ACCEPTED; } // level
    if (p[4] === 4) { saveAccelOffsets(); return RESULT.ACCEPTED; } // simple accel cal
    if (p[2] === 1) { text(SEV.INFO, 'Updating barometer calibration'); text(SEV.INFO, 'Barometer calibration complete'); return RESULT.ACCEPTED; }
    if (p[0] === 1 || p[6] === 1) return RESULT.ACCEPTED; // gyro / ESC
    return RESULT.UNSUPPORTED;
  },
  42429: (p) => { // ACCELCAL_VEHICLE_POS: the GCS confirms the vehicle is placed
    const a = S.accelCal;
    if (!a || a.collectUntil || Math.round(p[0]) !== a.pos) return RESULT.FAILED;
    a.collectUntil = now() + 1000;
    return RESULT.ACCEPTED;
  },
  42424: (p) => { // DO_START_MAG_CAL: mask, retry, autosave, delay
    if (S.armed) return RESULT.FAILED;
    if (S.accelCal || S.compassMot) return RESULT.TEMPORARILY_REJECTED;
    const mask = Math.round(p[0]) || 7;
    const ids = [0, 1, 2].filter((i) => mask & (1 << i) && P(`COMPASS_DEV_ID${i ? i + 1 : ''}`) && P(`COMPASS_USE${i ? i + 1 : ''}`));
    if (!P('COMPASS_ENABLE') || !ids.length) return RESULT.FAILED;
    S.magCal = { start: now() + Math.max(0, p[3]) * 1000, autosave: p[2] === 1, sentAt: 0,
      compasses: ids.map((id) => ({ id, dur: 8000 + id * 2500, done: false, saved: false, ofs: null })) };
    return RESULT.ACCEPTED;
  },
  42425: () => { // DO_ACCEPT_MAG_CAL
    if (!S.magCal || S.magCal.compasses.some((c) => !c.done)) return RESULT.FAILED;
    S.magCal.compasses.forEach(saveMagCal);
    endMagCal();
    return RESULT.ACCEPTED;
  },
  42426: () => { S.magCal = null; return RESULT.ACCEPTED; }, // DO_CANCEL_MAG_CAL
};
const mount = (f) => (P('MNT1_TYPE') ? (f(), RESULT.ACCEPTED) : RESULT.FAILED);
function endMotorTest() {
  if (S.motorTest?.armedHere) S.armed = false;
  S.motorTest = null;
}

// ---------------------------------------------------------------- calibrations
function accelPrompt(pos) {
  text(SEV.CRITICAL, `Place vehicle ${ACCEL_POS[pos]} and press any key.`);
  const f = S.accelCal.from;
  broadcast(make('COMMAND_LONG', { command: 42429, _param1: pos, targetSystem: f.sys, targetComponent: f.comp }));
}
function saveAccelOffsets() {
  const r = () => (Math.random() - 0.5) * 0.3;
  for (const a of ['X', 'Y', 'Z']) {
    setParam(`INS_ACCOFFS_${a}`, r()); setParam(`INS_ACCSCAL_${a}`, 1 + r() / 10);
    setParam(`INS_ACC2OFFS_${a}`, r()); setParam(`INS_ACC2SCAL_${a}`, 1 + r() / 10);
  }
  S.rebootNeeded = 'Accels calibrated';
}
function accelStep() {
  const a = S.accelCal;
  if (!a?.collectUntil || now() < a.collectUntil) return;
  a.collectUntil = 0;
  if (++a.pos <= 6) return accelPrompt(a.pos);
  S.accelCal = null;
  saveAccelOffsets();
  text(SEV.CRITICAL, 'Calibration successful');
  broadcast(make('COMMAND_LONG', { command: 42429, _param1: ACCELCAL_SUCCESS, targetSystem: a.from.sys, targetComponent: a.from.comp }));
}
function saveMagCal(c) {
  if (c.saved) return;
  const s = c.id ? `${c.id + 1}` : '';
  ['X', 'Y', 'Z'].forEach((a, k) => setParam(`COMPASS_OFS${s}_${a}`, c.ofs[k]));
  if (c.id < 2) {
    for (const a of ['X', 'Y', 'Z']) {
      setParam(`COMPASS_DIA${s}_${a}`, 1 + (Math.random() - 0.5) * 0.04);
      setParam(`COMPASS_ODI${s}_${a}`, (Math.random() - 0.5) * 0.02);
    }
  }
  c.saved = true;
  broadcast(magReport(c));
}
const magReport = (c) => make('MAG_CAL_REPORT', { compassId: c.id, calMask: calMask(), calStatus: 4, autosaved: c.saved ? 1 : 0,
  fitness: c.fitness, ofsX: c.ofs[0], ofsY: c.ofs[1], ofsZ: c.ofs[2], diagX: 1, diagY: 1, diagZ: 1, orientationConfidence: 1, scaleFactor: 1 });
const calMask = () => S.magCal.compasses.reduce((m, c) => m | (1 << c.id), 0);
function endMagCal() {
  S.magCal = null;
  S.rebootNeeded = 'Compass calibrated';
}
function magCalStep() {
  const mc = S.magCal;
  if (!mc || now() - mc.sentAt < 250) return;
  mc.sentAt = now();
  const el = now() - mc.start, a = el / 1000 * 0.9;
  for (const c of mc.compasses) {
    if (c.done) continue;
    const pct = Math.max(0, Math.min(100, el / c.dur * 100));
    const bits = Math.floor(pct * 0.8); // of the 80 sphere sections
    const mask = Array.from({ length: 10 }, (_, i) => (bits >= (i + 1) * 8 ? 255 : (1 << Math.max(0, bits - i * 8)) - 1));
    broadcast(make('MAG_CAL_PROGRESS', { compassId: c.id, calMask: calMask(), calStatus: el < 0 ? 1 : pct < 33 ? 2 : 3, attempt: 1,
      completionPct: pct, completionMask: mask, directionX: Math.cos(a), directionY: Math.sin(a), directionZ: Math.sin(a * 0.41) }));
    if (pct < 100) continue;
    c.done = true;
    c.fitness = 4 + Math.random() * 6;
    c.ofs = [0, 1, 2].map(() => Math.round((Math.random() - 0.5) * 300) / 2);
    if (mc.autosave) saveMagCal(c); else broadcast(magReport(c));
  }
  if (mc.compasses.every((c) => c.saved)) endMagCal();
}
function compassMotThrottle() { // the pilot raises the throttle; an RC override (joystick) takes precedence
  const o = S.rc[P('RCMAP_THROTTLE')];
  if (o && now() - o.at < P('RC_OVERRIDE_TIME') * 1000) {
    const lo = P('RC3_MIN'), hi = P('RC3_MAX');
    return Math.max(0, Math.min(1, (o.value - lo) / (hi - lo)));
  }
  return Math.min(0.5, (now() - S.compassMot.start) / 20000);
}
const MOT_COMP = [0.9, -1.4, 2.2]; // field change per amp the motor wiring causes, mGauss/A
function compassMotStep() {
  const cm = S.compassMot;
  if (!cm || now() - cm.sentAt < 250) return;
  cm.sentAt = now();
  cm.maxCurrent = Math.max(cm.maxCurrent, S.current);
  const interference = Math.hypot(...MOT_COMP) * S.current / Math.hypot(220, 20, 420) * 100;
  broadcast(make('COMPASSMOT_STATUS', { throttle: S.throttle * 1000, current: S.current, interference,
    CompensationX: MOT_COMP[0], CompensationY: MOT_COMP[1], CompensationZ: MOT_COMP[2] }));
}
function finishCompassMot() {
  const ok = S.compassMot.maxCurrent >= 3;
  S.compassMot = null;
  S.armed = false;
  if (ok) { ['X', 'Y', 'Z'].forEach((a, k) => setParam(`COMPASS_MOT_${a}`, MOT_COMP[k])); setParam('COMPASS_MOTCT', 2); }
  text(SEV.INFO, ok ? 'Calibration successful' : 'Failed');
  broadcast(make('COMMAND_ACK', { command: 241, result: ok ? RESULT.ACCEPTED : RESULT.FAILED }));
}

// ---------------------------------------------------------------- MAVFTP: one read-only file, @PARAM/param.pck
// The packed parameter list: [magic 0x671B u16][num_params u16][total_params u16], then per parameter
// [type:4 low bits][(new name chars - 1):4 high | chars shared with the previous name:4 low][new chars][value LE],
// type 1 int8, 2 int16, 3 int32, 4 float.
const PCK_TYPE = { 2: 1, 4: 2, 6: 3, 9: 4 }; // MAV_PARAM_TYPE -> packed type
function packedParams() {
  const head = Buffer.alloc(6), parts = [head];
  head.writeUInt16LE(0x671b, 0); head.writeUInt16LE(params.length, 2); head.writeUInt16LE(params.length, 4);
  let prev = '';
  for (const p of params) {
    let common = 0;
    while (common < Math.min(15, p.id.length - 1, prev.length) && p.id[common] === prev[common]) common++;
    const type = PCK_TYPE[p.type], fresh = p.id.slice(common), v = Buffer.alloc(type === 1 ? 1 : type === 2 ? 2 : 4);
    if (type === 1) v.writeInt8(p.value); else if (type === 2) v.writeInt16LE(p.value);
    else if (type === 3) v.writeInt32LE(p.value); else v.writeFloatLE(p.value);
    parts.push(Buffer.from([type, ((fresh.length - 1) << 4) | common]), Buffer.from(fresh, 'ascii'), v);
    prev = p.id;
  }
  return Buffer.concat(parts);
}
const FTP_DATA = 239; // payload bytes after the 12-byte header
const FTP_ERR = { INVALID_SESSION: 4, NO_SESSIONS: 5, EOF: 6, UNKNOWN_COMMAND: 7, FILE_NOT_FOUND: 10 };
const ftpFile = { session: 0, data: null }; // the one session, like the autopilot's
function ftp(m, from) {
  const q = m.payload, op = q[3], session = q[2], size = q[4], offset = q[8] | (q[9] << 8) | (q[10] << 16) | (q[11] * 2 ** 24);
  let seq = (q[0] | (q[1] << 8)) & 0xffff;
  const send = (fields) => { // ACK (err undefined) or NAK (error code in the first data byte)
    const r = Array(251).fill(0);
    seq = (seq + 1) & 0xffff;
    r[0] = seq & 255; r[1] = seq >> 8; r[2] = session; r[5] = op; r.splice(8, 4, ...q.slice(8, 12));
    if (fields.err !== undefined) { r[3] = 129; r[4] = 1; r[12] = fields.err; } else {
      r[3] = 128;
      if (fields.data) { r[4] = fields.data.length; r.splice(12, fields.data.length, ...fields.data); }
      if (fields.offset !== undefined) r.splice(8, 4, ...[0, 8, 16, 24].map((b) => (fields.offset >>> b) & 255));
      r[6] = fields.last ? 1 : 0;
    }
    reply(from, make('FILE_TRANSFER_PROTOCOL', { targetNetwork: 0, targetSystem: from.sys, targetComponent: from.comp, payload: r }));
  };
  const open = () => ftpFile.data && session === ftpFile.session;
  const chunk = (ofs) => [...ftpFile.data.subarray(ofs, ofs + Math.min(size || FTP_DATA, FTP_DATA))];
  if (op === 1) return send(open() ? {} : { err: FTP_ERR.INVALID_SESSION }); // TerminateSession
  if (op === 2) { ftpFile.data = null; return send({}); } // ResetSessions
  if (op === 4) { // OpenFileRO
    const file = Buffer.from(q.slice(12, 12 + size)).toString('ascii').replace(/\0.*$/s, '');
    if (file !== '@PARAM/param.pck') return send({ err: FTP_ERR.FILE_NOT_FOUND });
    if (ftpFile.data) return send({ err: FTP_ERR.NO_SESSIONS });
    ftpFile.data = packedParams();
    const len = ftpFile.data.length;
    return send({ data: [len & 255, (len >> 8) & 255, (len >> 16) & 255, len >>> 24] });
  }
  if (op === 5 || op === 15) { // ReadFile, BurstReadFile (the rest of the file in one burst)
    if (!open()) return send({ err: FTP_ERR.INVALID_SESSION });
    if (offset >= ftpFile.data.length) return send({ err: FTP_ERR.EOF });
    if (op === 5) return send({ data: chunk(offset), offset });
    for (let o = offset; o < ftpFile.data.length;) {
      const data = chunk(o);
      send({ data, offset: o, last: o + data.length >= ftpFile.data.length });
      o += data.length;
    }
    return;
  }
  send({ err: op === 3 || op === 8 || op === 14 ? FTP_ERR.FILE_NOT_FOUND : FTP_ERR.UNKNOWN_COMMAND }); // no other files
}

// ---------------------------------------------------------------- logs
function logList() {
  if (S.logsErased || !fs.existsSync(opts.logs)) return [];
  return fs.readdirSync(opts.logs).filter((f) => /\.bin$/i.test(f)).sort().map((f) => {
    const st = fs.statSync(path.join(opts.logs, f));
    return { file: path.join(opts.logs, f), size: st.size, time: Math.floor(st.mtimeMs / 1000) };
  });
}
function logStep(link) {
  const x = link.logXfer;
  if (!x) return;
  for (let n = 0; n < 50; n++) {
    const count = Math.max(0, Math.min(90, x.end - x.ofs));
    link.send(make('LOG_DATA', { id: x.id, ofs: x.ofs, count, data: [...x.data.subarray(x.ofs, x.ofs + count)] }));
    x.ofs += count;
    if (x.ofs >= x.end) { link.logXfer = null; return; }
  }
}

// ---------------------------------------------------------------- ADS-B traffic: two aircraft circling home
const TRAFFIC = [ // radius m, height above home m, ground speed m/s, +1 clockwise / -1 anticlockwise (seen from above)
  { icao: 0x7c5a01, callsign: 'SIM101', emitter: 1, radius: 2500, height: 450, speed: 60, dir: 1, phase: 0 },
  { icao: 0x7c5a02, callsign: 'SIM202', emitter: 2, radius: 4000, height: 900, speed: 110, dir: -1, phase: Math.PI },
];
const TRAFFIC_T0 = Date.now();
function adsbVehicle(a, t) {
  const th = a.phase + a.dir * a.speed / a.radius * (t - TRAFFIC_T0) / 1000; // bearing from home
  const n = a.radius * Math.cos(th), e = a.radius * Math.sin(th);
  const lat = S.home.lat + n / R_EARTH * 180 / Math.PI;
  const lon = S.home.lon + e / (R_EARTH * Math.cos(S.home.lat * Math.PI / 180)) * 180 / Math.PI;
  return make('ADSB_VEHICLE', { ICAOAddress: a.icao, lat: lat * 1e7, lon: lon * 1e7, altitudeType: 1,
    altitude: (S.home.alt + a.height) * 1000, heading: wrap360(th * 180 / Math.PI + a.dir * 90) * 100, horVelocity: a.speed * 100,
    verVelocity: 0, callsign: a.callsign, emitterType: a.emitter, tslc: 1, flags: 1 | 2 | 4 | 8 | 16 | 32 | 64, squawk: 1200 }); // valid coords..squawk, simulated
}

// ---------------------------------------------------------------- main loop
function reboot() {
  if (P('FORMAT_VERSION') === 0) PARAM_TABLE.forEach(([, value], i) => { params[i].value = value; }); // storage wiped: defaults
  ftpFile.data = null;
  Object.assign(S, { boot: now(), rebooting: false, armed: false, mode: 0, target: null, speed: null, rebootNeeded: null,
    accelCal: null, magCal: null, compassMot: null, motorTest: null, upload: null, intervals: { ...DEFAULT_RATES }, due: {} });
  for (const l of links) { l.paramQueue = []; l.logXfer = null; }
}
function tick() {
  const t = now(), dt = Math.min(0.2, (t - S.last) / 1000);
  S.last = t;
  if (t < S.silentUntil) return;
  if (S.rebooting) reboot();
  physics(dt);
  if (S.motorTest && (t - S.motorTest.start) / 1000 >= S.motorTest.timeout * (1.5 * S.motorTest.count - 0.5)) endMotorTest();
  accelStep(); magCalStep(); compassMotStep();
  for (const [name, ms] of Object.entries(S.intervals)) {
    if (!(ms > 0) || t < (S.due[name] || 0)) continue;
    S.due[name] = t + ms;
    const msg = BUILD[name]();
    if (msg) broadcast(msg);
  }
  const u = S.upload;
  if (u && t - u.at > 1000) { // re-ask for the item the GCS has not sent; give up after 5 tries
    u.at = t;
    if (++u.tries > 5) { missionAck(u.from, u.type, 15); S.upload = null; } else requestItem(u);
  }
  for (const l of links) {
    for (const i of l.paramQueue.splice(0, 40)) l.send(paramValue(i));
    logStep(l);
  }
  if (t >= S.adsbDue) {
    S.adsbDue = t + 1000;
    for (const a of TRAFFIC) broadcast(adsbVehicle(a, t));
  }
  if (S.rtcm.count > S.rtcm.reported && t - S.rtcm.reportAt >= 10000) {
    text(SEV.INFO, `RTCM: ${S.rtcm.count} packets, ${S.rtcm.bytes} bytes injected`);
    S.rtcm.reported = S.rtcm.count; S.rtcm.reportAt = t;
  }
}

const server = net.createServer((sock) => {
  sock.setNoDelay(true);
  const link = new Link((b) => { if (!sock.destroyed) sock.write(b); });
  attach(link, sock);
  sock.on('close', () => links.delete(link));
  sock.on('error', () => links.delete(link));
});
server.listen(opts.port, opts.host, () => console.log(`vehicle: TCP ${opts.host}:${server.address().port}`));

if (opts.udp !== 'off') {
  const [host, port] = opts.udp.split(':');
  const peer = { address: host, port: Number(port) };
  const udp = dgram.createSocket('udp4'), input = new PassThrough();
  udp.on('message', (msg, rinfo) => { peer.address = rinfo.address; peer.port = rinfo.port; input.write(msg); });
  udp.on('error', (e) => console.error(`vehicle: UDP ${e.message}`));
  udp.bind(0, opts.host, () => {
    attach(new Link((b) => udp.send(b, peer.port, peer.address)), input);
    console.log(`vehicle: UDP ${opts.host}:${udp.address().port} -> ${opts.udp}`);
  });
}
setInterval(tick, 20);
