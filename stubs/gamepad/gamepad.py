#!/usr/bin/env python3
# Stand-in for a gamepad on the Linux joystick interface (/dev/input/jsN): makes a FIFO at PATH and
# writes 8-byte js_event records (u32 time ms, s16 value, u8 type, u8 number) to whoever reads it,
# numbered as the Linux driver numbers an XInput pad. On each open, the current state of every axis
# and button (as the driver does), then the given steps, in order; the pad stays connected until
# Ctrl-C (with --exit, it disconnects after the last step). When the reader goes away, the next
# step waits for a new one.
#
# Usage: gamepad.py PATH [--script FILE] [--exit] [STEP ...]
# Steps (on the command line, or one or more per line in FILE, read as it goes, so FILE may be
# /dev/stdin to type them live; # starts a comment):
#   lx=V ly=V rx=V ry=V   stick axis, V from -1 to 1 (Y axes: -1 is up, as the driver reports)
#   lt=V rt=V             trigger, V from 0 (released) to 1 (fully pressed)
#   a= b= x= y= lb= rb= back= start= guide= ls= rs=   button, 1 pressed / 0 released
#   wait=MS               pause
import os, signal, stat, struct, sys, time

AXES = {'lx': 0, 'ly': 1, 'lt': 2, 'rx': 3, 'ry': 4, 'rt': 5}
BUTTONS = {n: i for i, n in enumerate('a b x y lb rb back start guide ls rs'.split())}
BUTTON, AXIS, INIT = 0x01, 0x02, 0x80

args = sys.argv[1:]
if not args or args[0].startswith('-'):
    sys.exit('usage: gamepad.py PATH [--script FILE] [--exit] [STEP ...]')
path, sources, exit_after = args[0], [], False
rest = iter(args[1:])
for a in rest:
    if a == '--script':
        sources.append(open(next(rest)))
    elif a == '--exit':
        exit_after = True
    else:
        sources.append([a])

def steps():  # a script file is read as it goes, so --script /dev/stdin takes steps typed live
    for src in sources:
        for line in src:
            yield from line.split('#')[0].split()

def record(kind, number, value):
    return struct.pack('<IhBB', int(time.monotonic() * 1000) & 0xFFFFFFFF, value, kind, number)

def event(step):  # (type, number, value) of one step
    name, _, v = step.partition('=')
    if name in ('lt', 'rt'):
        return AXIS, AXES[name], round(max(0.0, min(1.0, float(v))) * 65534) - 32767
    if name in AXES:
        return AXIS, AXES[name], round(max(-1.0, min(1.0, float(v))) * 32767)
    if name in BUTTONS:
        return BUTTON, BUTTONS[name], 1 if v in ('1', '') else 0
    raise ValueError('unknown name')

# Current state: sticks centred, triggers released, buttons up.
state = {(AXIS, n): -32767 if name in ('lt', 'rt') else 0 for name, n in AXES.items()}
state.update({(BUTTON, n): 0 for n in BUTTONS.values()})

def connect():  # waits for a reader, then gives it the current state as the driver does on open
    print(f'gamepad: waiting for a reader on {path}', flush=True)
    out = open(path, 'wb', buffering=0)
    out.write(b''.join(record(kind | INIT, n, v) for (kind, n), v in state.items()))
    print('gamepad: connected', flush=True)
    return out

made = not os.path.exists(path)
if made:
    os.mkfifo(path)
elif not stat.S_ISFIFO(os.stat(path).st_mode):
    sys.exit(f'gamepad: {path} exists and is not a FIFO')
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    out = connect()
    for s in steps():
        try:
            if s.startswith('wait='):
                time.sleep(int(s[5:]) / 1000)
            else:
                kind, n, v = event(s)
                state[kind, n] = v
                try:
                    out.write(record(kind, n, v))
                except BrokenPipeError:  # the reader went away: wait for the next one
                    out.close()
                    out = connect()
            print(f'gamepad: {s}', flush=True)
        except ValueError as e:
            print(f'gamepad: skipped {s!r}: {e}', flush=True)
    while not exit_after:
        time.sleep(3600)
except KeyboardInterrupt:
    pass
finally:
    if made:
        os.unlink(path)
