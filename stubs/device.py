#!/usr/bin/env python3
"""Stand-in for the robot device, which this machine lacks: a pseudo-terminal linked at LINK.

"###0" is answered with the device type and its firmware, image and course-DB versions, one JSON
line each. "###1" (firmware), "###2" (image) and "###3" (course DB) receive one YModem file (CRC
mode, 1K blocks) into --out; the part's version becomes the file name's text after its last '_'.
"""
import argparse, json, os, pty, select, signal, sys, tempfile, time, tty

SOH, STX, EOT, ACK, NAK, C = 0x01, 0x02, 0x04, 0x06, 0x15, 0x43
PARTS = {b"1": 0, b"2": 1, b"3": 2}  # index into the firmware, image and course-DB versions


def crc16(data):
    """CRC-16/XMODEM: polynomial 0x1021, starting at 0."""
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = (crc << 1 ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


class Device:
    def __init__(self, fd, args):
        self.fd, self.args = fd, args
        self.versions = list(args.versions)

    def read(self, count, timeout):
        """Reads count bytes, or fewer when nothing more comes within timeout seconds."""
        data = b""
        while len(data) < count and select.select([self.fd], [], [], timeout)[0]:
            data += os.read(self.fd, count - len(data))
        return data

    def send(self, *values):
        os.write(self.fd, bytes(values))

    def packet(self, header):
        """Reads the rest of a packet; gives its data, or None (after a NAK) when it is damaged."""
        size = 128 if header == SOH else 1024
        rest = self.read(size + 4, 5)
        if len(rest) < size + 4 or rest[0] != 0xFF - rest[1] or crc16(rest[2:-2]) != int.from_bytes(rest[-2:], "big"):
            self.send(NAK)
            return None
        return rest[0], rest[2:-2]

    def answer_versions(self):
        lines = [{"name": self.args.type, "desc": self.args.desc}] + [{"current_version": v} for v in self.versions]
        os.write(self.fd, "".join(json.dumps(line) + "\n" for line in lines).encode())

    def receive(self, part):
        """Receives one YModem file; gives up when the sender falls silent for ten seconds."""
        for _ in range(10):  # 'C' each second until block 0 comes
            self.send(C)
            header = self.read(1, 1)
            if header and header[0] == SOH and (block := self.packet(SOH)) and block[0] == 0:
                break
        else:
            return
        name, size = block[1].split(b"\0")[:2]
        self.send(ACK, C)
        data, expected, eots = b"", 1, 0
        while True:
            header = self.read(1, 10)
            if not header:
                return
            if header[0] == EOT:
                eots += 1
                if eots == 1:
                    self.send(NAK)
                else:
                    self.send(ACK, C)
                continue
            block = self.packet(header[0])
            if block is None:
                continue
            if eots and block[0] == 0:  # the empty block 0 ends the batch
                self.send(ACK)
                break
            if block[0] == expected & 0xFF:
                data += block[1]
                expected += 1
            time.sleep(self.args.delay)
            self.send(ACK)
        name = os.path.basename(name.decode())
        with open(os.path.join(self.args.out, name), "wb") as file:
            file.write(data[:int(size)])
        self.versions[part] = os.path.splitext(name)[0].rsplit("_", 1)[-1]
        print(f"received {name} ({int(size)} bytes)", flush=True)

    def run(self):
        buffer = b""
        while True:
            buffer = (buffer + self.read(1, None))[-4:]
            if buffer == b"###0":
                self.answer_versions()
            elif buffer[:3] == b"###" and buffer[3:] in PARTS:
                self.receive(PARTS[buffer[3:]])
            else:
                continue
            buffer = b""


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("link")
    parser.add_argument("--type", default="model-a")
    parser.add_argument("--desc", default="Model A")
    parser.add_argument("--versions", nargs=3, default=["1.0.0", "1.0.0", "1.0.0"], metavar=("FW", "IMG", "DB"))
    parser.add_argument("--delay", type=float, default=0, help="seconds before each data block's ACK")
    parser.add_argument("--out", default=None, help="folder for received files (default: a new temporary one)")
    args = parser.parse_args()
    args.out = args.out or tempfile.mkdtemp(prefix="device-")
    master, slave = pty.openpty()
    tty.setraw(master)
    tty.setraw(slave)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    if os.path.lexists(args.link):
        os.unlink(args.link)
    os.symlink(os.ttyname(slave), args.link)
    try:
        print(f"device {args.type} ready at {args.link} (pid {os.getpid()}), files go to {args.out}", flush=True)
        Device(master, args).run()
    finally:
        os.unlink(args.link)


if __name__ == "__main__":
    main()
