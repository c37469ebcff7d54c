#!/usr/bin/env python3
"""Stand-in for one unit controller on a serial line: the real device is not here.

Usage: python3 stubs/device.py PORT ID BAUD VERSION, e.g. python3 stubs/device.py COM7 A 19200 1v2.3
It opens a pseudo-terminal, links the program's side as ./PORT in the working folder and answers
lines ending in "\\r" as the terminal expects a unit to, until it is killed. A line counts only when
the port's baud rate, read from the pseudo-terminal as the line arrives, is the unit's current one.
"""
import os
import pty
import signal
import sys
import termios
import tty

# the boot loader's rates, in FirmwareLoadingService.BaudMap's order
BAUDS = [2400, 9600, 19200, 38400, 57600, 115200, 230400]
SPEEDS = {getattr(termios, f"B{b}"): b for b in BAUDS}
# a block of registers with values from R5 on; every register past it reads 0
REGISTERS = {5: 19200, 6: 3, 7: 250, 8: 1, 9: 42, 10: 7, 11: 100, 12: 64}
TABLES = {
    "??M*": ["M0=IDLE", "M1=RUN", "M2=STOP"],
    "??G*": ["G0=10", "G1=20"],
    "??D*": ["D0=5", "D1=15"],
    "FPV": ["FPV0=1.25", "FPV1=2.50"],
    "FPC": ["FPC0=12", "FPC1=24"],
}


def main(port, unit, baud, version):
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(f"Unit {unit} @ {baud} baud, version {version}, on ./{port} ({os.ttyname(slave)})", flush=True)
    current, boot, image, pending = baud, False, [], b""

    def reply(text):
        os.write(master, (text + "\r").encode("cp437"))

    try:
        while True:
            pending += os.read(master, 4096)
            while b"\r" in pending:
                raw, pending = pending.split(b"\r", 1)
                line = raw.decode("cp437").strip()
                if not line or SPEEDS.get(termios.tcgetattr(slave)[5]) != current:
                    continue
                upper = line.upper()
                if boot:
                    prefix = next((p for p in (unit, "**") if upper.startswith(p)), None)
                    if prefix is None:
                        continue
                    command = upper[len(prefix):]
                    if len(command) == 2 and command[0] == "B" and command[1].isdigit() and int(command[1]) < len(BAUDS):
                        current = BAUDS[int(command[1])]
                    elif command == "E":
                        image = []
                    elif command == "R":
                        boot, current = False, baud
                        print(f"Unit {unit} reset, holding {len(image)} firmware lines", flush=True)
                    else:
                        image.append(line[len(prefix):])
                elif upper == "*VE":
                    reply(f"{unit} VERSION {version}")
                elif upper == "*FIRMWARE UPDATE":
                    boot = True
                elif upper.startswith(unit):
                    command = upper[len(unit):]
                    if not command:
                        reply(f"UNIT {unit} READY @ {baud}")
                    elif command.startswith("$$R") and command[3:].isdigit():
                        reply(f"R{int(command[3:])}={REGISTERS.get(int(command[3:]), 0)}")
                    elif command in TABLES:
                        for row in TABLES[command]:
                            reply(row)
                    else:
                        reply(f"{unit} OK {command}")
    finally:
        os.unlink(port)


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2].upper(), int(sys.argv[3]), sys.argv[4])
