#!/usr/bin/env python3
"""Stand-in for the flow meters: a Modbus RTU slave on a pseudo-terminal, linked as PORT (e.g. COM3)
in the working directory, serving each given slave id with the register map of the FM-100 product.

    python3 meter.py COM3 1 2

Registers: 0 flow x10 (L/Min), 1-2 total flow x10 (32 bit, high word first), 3 temperature x10,
4 unit code, 5 alarm switch, 6 upper limit x10, 7 lower limit x10, 8 upper alarm flag, 9 lower
alarm flag, 10 bus address, 11 reset (writing 1 sets total flow to 0). Functions 3 and 6 are
answered with a CRC; other ids and bad CRCs get no answer. Writes stick; flow moves over time,
total flow grows with it, temperature varies. The meter goes away when its link is removed.
"""
import math
import os
import pty
import select
import signal
import sys
import time
import tty


def crc(data):
    value = 0xFFFF
    for byte in data:
        value ^= byte
        for _ in range(8):
            value = (value >> 1) ^ 0xA001 if value & 1 else value >> 1
    return bytes([value & 0xFF, value >> 8])


class Meter:
    def __init__(self, slave_id):
        self.regs = [0] * 12
        self.regs[6] = 1000  # upper limit 100.0
        self.regs[10] = slave_id
        self.total = 0.0
        self.phase = slave_id

    def update(self, now, elapsed):
        flow = 20 + 10 * math.sin(now / 10 + self.phase)
        self.total += flow * elapsed / 60
        switch = self.regs[5] == 1
        self.regs[0] = round(flow * 10)
        total = round(self.total * 10)
        self.regs[1], self.regs[2] = total >> 16 & 0xFFFF, total & 0xFFFF
        self.regs[3] = round((22 + 3 * math.sin(now / 30 + self.phase)) * 10)
        self.regs[8] = int(switch and self.regs[0] > self.regs[6])
        self.regs[9] = int(switch and self.regs[0] < self.regs[7])

    def write(self, register, value):
        if register == 11 and value == 1:
            self.total = 0.0
        elif register < len(self.regs):
            self.regs[register] = value


def answer(meters, frame):
    """The reply to one 8-byte request, or None."""
    meter = meters.get(frame[0])
    if meter is None or crc(frame[:6]) != frame[6:8]:
        return None
    register, value = frame[2] << 8 | frame[3], frame[4] << 8 | frame[5]
    if frame[1] == 3:
        data = b"".join((meter.regs[r] & 0xFFFF).to_bytes(2, "big") if r < len(meter.regs) else b"\0\0"
                        for r in range(register, register + value))
        reply = bytes([frame[0], 3, len(data)]) + data
    elif frame[1] == 6:
        meter.write(register, value)
        if register == 10:
            meters[value] = meters.pop(frame[0])
        reply = frame[:6]
    else:
        return None
    return reply + crc(reply)


def main():
    link = sys.argv[1]
    meters = {int(slave_id): Meter(int(slave_id)) for slave_id in sys.argv[2:]}
    master, slave = pty.openpty()
    tty.setraw(slave)
    name = os.ttyname(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(name, link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(f"meter {link} -> {name}, ids {sorted(meters)}", flush=True)
    buffer, last = b"", time.time()
    try:
        while os.path.islink(link) and os.readlink(link) == name:
            ready, _, _ = select.select([master], [], [], 0.05)
            now = time.time()
            for meter in meters.values():
                meter.update(now, now - last)
            last = now
            if not ready:
                buffer = b""  # a silence ends a frame
                continue
            buffer += os.read(master, 256)
            while len(buffer) >= 8:
                reply = answer(meters, buffer[:8])
                if reply:
                    os.write(master, reply)
                buffer = buffer[8:]
    finally:
        if os.path.islink(link) and os.readlink(link) == name:
            os.remove(link)


if __name__ == "__main__":
    main()
