#!/usr/bin/env python3
# Stand-in for a flight controller's USB serial bootloader, so GcsX's USB firmware flash
# (Services/FirmwareUploader.cs) can be tried without a board. It makes a pseudo-terminal, prints its
# path, and answers the bootloader protocol the uploader speaks: each command is an opcode, its
# arguments and EOC; the answer is the command's data, then INSYNC and OK / FAILED / INVALID.
# GET_SYNC; GET_DEVICE (bootloader revision, board id, board revision, flash size); CHIP_ERASE (flash
# to 0xFF); PROG_MULTI (words written in order from address 0); GET_CRC (CRC-32 over the whole flash
# as it was written, no initial or final XOR); REBOOT (answers, prints the flash CRC and exits, as the
# board leaves its bootloader).
#
#   python3 bootloader.py --board-id N [--board-rev N] [--bl-rev N] [--flash-size BYTES] [--link PATH]
#
#   --board-id    board id reported by GET_DEVICE (the .apj's board_id must match it)
#   --link        also make PATH a symbolic link to the pty, for a name that stays the same
import argparse
import os
import pty
import select
import signal
import struct
import sys
import time
import tty
import zlib

OK, FAILED, INSYNC, INVALID, EOC = 0x10, 0x11, 0x12, 0x13, 0x20
GET_SYNC, GET_DEVICE, CHIP_ERASE, PROG_MULTI, GET_CRC, REBOOT = 0x21, 0x22, 0x23, 0x27, 0x29, 0x30

ap = argparse.ArgumentParser(description='Stand-in USB serial bootloader on a pseudo-terminal.')
ap.add_argument('--board-id', type=int, required=True)
ap.add_argument('--board-rev', type=int, default=0)
ap.add_argument('--bl-rev', type=int, default=5)
ap.add_argument('--flash-size', type=int, default=1032192)
ap.add_argument('--link')
args = ap.parse_args()

master, slave = pty.openpty()
# Raw, so nothing is echoed or translated; the slave stays open here so the master keeps working
# while no program has the port open.
tty.setraw(slave)
path = os.ttyname(slave)
if args.link:
    if os.path.islink(args.link):
        os.unlink(args.link)
    os.symlink(path, args.link)
print(f'bootloader: board_id={args.board_id} flash={args.flash_size} B on {path}'
      + (f' (link {args.link})' if args.link else ''), flush=True)

flash = bytearray(b'\xff' * args.flash_size)
address = 0


def read(n, timeout=0.5):
    """n bytes from the port, or None when they don't arrive in time (a cut-off command is dropped)."""
    data = b''
    while len(data) < n:
        if not select.select([master], [], [], timeout)[0]:
            return None
        data += os.read(master, n - len(data))
    return data


def reply(data=b'', status=OK):
    os.write(master, data + bytes([INSYNC, status]))


def crc(data):
    # zlib's CRC-32 inverts before and after; undone here, the table update runs from 0 with no final XOR.
    return zlib.crc32(data, 0xFFFFFFFF) ^ 0xFFFFFFFF


def run():
    global address
    while True:
        op = read(1, None)[0]
        if op == GET_DEVICE:
            a = read(1)
        elif op == PROG_MULTI:
            n = read(1)
            data = read(n[0]) if n else None
            a = n + data if data is not None else None
        elif op in (GET_SYNC, CHIP_ERASE, GET_CRC, REBOOT):
            a = b''
        else:
            continue  # not a command: stale bytes on the line
        end = read(1)
        if a is None or end is None:
            continue
        if end[0] != EOC:
            reply(status=INVALID)
        elif op == GET_SYNC:
            reply()
        elif op == GET_DEVICE:
            info = {1: args.bl_rev, 2: args.board_id, 3: args.board_rev, 4: args.flash_size}.get(a[0])
            reply(struct.pack('<i', info)) if info is not None else reply(status=INVALID)
        elif op == CHIP_ERASE:
            flash[:] = b'\xff' * len(flash)
            address = 0
            print('erased', flush=True)
            reply()
        elif op == PROG_MULTI:
            data = a[1:]
            if len(data) != a[0] or len(data) % 4 or address + len(data) > len(flash):
                reply(status=INVALID)
                continue
            flash[address:address + len(data)] = data
            address += len(data)
            reply()
        elif op == GET_CRC:
            print(f'programmed {address} B', flush=True)
            reply(struct.pack('<I', crc(flash)))
        elif op == REBOOT:
            reply()
            print(f'reboot: flash CRC 0x{crc(flash):08X}', flush=True)
            time.sleep(0.5)  # the answer is read before the port goes away
            return


signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))  # ends through the clean-up below
try:
    run()
except KeyboardInterrupt:
    pass
finally:
    if args.link and os.path.islink(args.link):
        os.unlink(args.link)
