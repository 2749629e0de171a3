#!/usr/bin/env python3
"""Stand-in for a Nextion display behind a USB-UART adapter, for the tests.

It is not the display: it opens a pseudo-terminal, prints the path of its serial end, and
answers there the part of the display's serial protocol that NextionUploader uses (connect,
whmi-wris / whmi-wri and the data blocks). Bytes count only while the serial end is set to the
stand-in's own speed, as on a real line; bytes sent at another speed are lost.

    python3 stubs/nextion_display.py OUT [--baud B] [--model M] [--flash N] [--no-wris]

The uploaded image is written to OUT, then the stand-in exits 0. It exits 1 after 30 seconds
with nothing arriving.
"""
import argparse
import fcntl
import os
import select
import struct
import sys
import tty

TCGETS2 = 0x802C542A   # struct termios2, 44 bytes; c_ospeed is the u32 at offset 40
TERM = b"\xff\xff\xff"
ACK = b"\x05"
BLOCK = 4096
IDLE_SECONDS = 30


def line_speed(fd):
    return struct.unpack_from("I", fcntl.ioctl(fd, TCGETS2, bytes(44)), 40)[0]


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("out")
    ap.add_argument("--baud", type=int, default=9600)
    ap.add_argument("--model", default="NX4832T035_011R")
    ap.add_argument("--flash", type=int, default=16777216)
    ap.add_argument("--no-wris", action="store_true")
    args = ap.parse_args()

    master, serial_end = os.openpty()
    tty.setraw(serial_end)
    print(os.ttyname(serial_end), flush=True)

    speed = args.baud
    pending = b""          # command bytes not yet ended by FF FF FF
    image = None           # bytearray while an upload is being taken
    size = 0
    acked = 0
    while True:
        ready, _, _ = select.select([master], [], [], IDLE_SECONDS)
        if not ready:
            return 1
        data = os.read(master, 65536)
        if line_speed(serial_end) != speed:
            continue       # sent at another speed: lost on the line
        if image is not None:
            image += data[:size - len(image)]
            while len(image) - acked >= BLOCK or (len(image) == size and acked < size):
                acked = min(acked + BLOCK, size)
                os.write(master, ACK)
            if len(image) == size:
                with open(args.out, "wb") as f:
                    f.write(image)
                return 0
            continue
        pending += data
        while TERM in pending.lstrip(b"\xff"):
            cmd, _, pending = pending.lstrip(b"\xff").partition(TERM)
            text = cmd.decode("latin-1")
            if text == "connect":
                reply = "comok 1,30601-0,%s,163,61488,%016X,%d" % (args.model, os.getpid(), args.flash)
                os.write(master, reply.encode("ascii") + TERM)
            elif text.startswith("whmi-wri ") or (text.startswith("whmi-wris ") and not args.no_wris):
                size, speed = (int(v) for v in text.split(" ", 1)[1].split(",")[:2])
                image, acked = bytearray(), 0
                os.write(master, ACK)
                break      # what follows on the line is image data at the new speed


if __name__ == "__main__":
    sys.exit(main())
