#!/usr/bin/env python3
"""Stand-in for the device that receives uploads (no such device exists here).

Makes a pseudo-terminal pair, links the program's side as PORT in the folder it is started in,
and plays the device's side of the upload protocol: answers ENQ with ENQ, waits for SYN, takes an
optional timestamp text before the header's SOH, reads the 34-byte header (SOH, name 11, start
address 8 hex, length 10 hex, block size 4 hex), answers ACK (NAK for a block size of 0 or over
0x2000), ACKs each block, then reads the 16-byte MD5 of the data. Each file's data is written to
OUTDIR/<n>.bin and reported in one line. Stops on SIGTERM or Ctrl-C and removes its link.

usage: device.py PORT OUTDIR
"""
import hashlib
import os
import signal
import sys
import tty

ENQ, ACK, NAK, SYN, SOH = 0x05, 0x06, 0x15, 0x16, 0x01


def read_exact(fd, count):
    data = b""
    while len(data) < count:
        data += os.read(fd, count - len(data))
    return data


def read_byte(fd):
    return read_exact(fd, 1)[0]


def serve(fd, outdir):
    number = 0
    while True:
        while read_byte(fd) != ENQ:
            pass
        os.write(fd, bytes([ENQ]))
        while read_byte(fd) != SYN:
            pass
        timestamp = b""
        while True:
            byte = read_byte(fd)
            if byte == SOH:
                break
            timestamp += bytes([byte])
        header = read_exact(fd, 33).decode("ascii", "replace")
        name, address, length, block = header[:11].rstrip(" \0"), header[11:19], header[19:29], header[29:33]
        try:
            length, block = int(length, 16), int(block, 16)
        except ValueError:
            block = 0
        if block == 0 or block > 0x2000:
            os.write(fd, bytes([NAK]))
            print("refused: name=%s address=%s block=%s (NAK)" % (name, address, header[29:33]), flush=True)
            continue
        os.write(fd, bytes([ACK]))
        data = b""
        while len(data) < length:
            data += read_exact(fd, min(block, length - len(data)))
            os.write(fd, bytes([ACK]))
        md5 = read_exact(fd, 16)
        number += 1
        with open(os.path.join(outdir, "%d.bin" % number), "wb") as out:
            out.write(data)
        print("file %d: timestamp=%s name=%s address=%s length=%d block=%X md5=%s" % (
            number, timestamp.decode("ascii", "replace"), name, address, length, block,
            "match" if md5 == hashlib.md5(data).digest() else "MISMATCH"), flush=True)


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: device.py PORT OUTDIR")
    port, outdir = sys.argv[1], sys.argv[2]
    os.makedirs(outdir, exist_ok=True)
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("device on %s (%s)" % (port, os.ttyname(slave)), flush=True)
    try:
        serve(master, outdir)
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(port)
        os.close(slave)
        os.close(master)


if __name__ == "__main__":
    main()
