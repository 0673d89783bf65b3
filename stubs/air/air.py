#!/usr/bin/env python3
"""air.py - stand-in for the radio channel (the "air") for AprsControl tests and demos.

It is NOT a TNC emulator of any one product; it is a shared broadcast medium with its own AX.25
encoder/decoder:
  * a KISS TCP port (like Dire Wolf's KISSPORT) and an AGWPE TCP port (raw frames: 'k' to register,
    'K' both ways; 'R' version, 'G' port list and 'X' callsign registration are answered too);
  * every AX.25 frame one client sends is delivered to all OTHER clients and printed on stdout as a
    TNC2 line ("SRC>DST,DIGI*:info");
  * every TNC2 line typed on stdin is encoded as an AX.25 UI frame and sent to every client.
On start it prints "# air kiss=<port> agw=<port>" (port 0 = pick a free one).

Usage:   python3 stubs/air/air.py [--host 127.0.0.1] [--kiss 8001] [--agw 8000]
Serial devices (KISS over a serial line) are reached through a socat pty linked to the KISS port:
         socat pty,raw,echo=0,link=/tmp/ttyAIR0 tcp:127.0.0.1:8001
and then open /tmp/ttyAIR0 as the TNC serial port (any baud rate).
"""
import argparse
import asyncio
import struct
import sys

FEND, FESC, TFEND, TFESC = 0xC0, 0xDB, 0xDC, 0xDD


# ---- AX.25 ----
def enc_addr(text, last, hbit=False):
    call, _, ssid = text.partition('-')
    call = call.upper()[:6].ljust(6)
    b = bytes(ord(c) << 1 for c in call)
    s = ((int(ssid or 0) & 0x0F) << 1) | 0x60 | (0x80 if hbit else 0) | (0x01 if last else 0)
    return b + bytes([s])


def dec_addr(b):
    call = ''.join(chr(x >> 1) for x in b[:6]).strip()
    ssid = (b[6] >> 1) & 0x0F
    return (call if ssid == 0 else f'{call}-{ssid}'), bool(b[6] & 0x80), bool(b[6] & 0x01)


def tnc2_to_frame(line):
    head, sep, info = line.partition(':')
    src, arrow, path = head.partition('>')
    if not sep or not arrow or not src or not path:
        raise ValueError('not a TNC2 line')
    hops = path.split(',')
    addrs = [(hops[0].rstrip('*'), False), (src, False)] + [(h.rstrip('*'), h.endswith('*')) for h in hops[1:]]
    out = b''.join(enc_addr(a, i == len(addrs) - 1, h) for i, (a, h) in enumerate(addrs))
    return out + bytes([0x03, 0xF0]) + info.encode('latin-1')


def frame_to_tnc2(f):
    addrs, i, last = [], 0, False
    while not last:
        if i + 7 > len(f):
            raise ValueError('truncated address')
        addrs.append(dec_addr(f[i:i + 7]))
        last = addrs[-1][2]
        i += 7
    if len(addrs) < 2 or i >= len(f):
        raise ValueError('short frame')
    ctl = f[i]
    i += 1
    if ctl & 0xEF == 0x03 or ctl & 0x01 == 0:  # UI or I frame: PID follows
        i += 1
    path = [addrs[0][0]] + [a + ('*' if h else '') for a, h, _ in addrs[2:]]
    return f'{addrs[1][0]}>{",".join(path)}:' + f[i:].decode('latin-1')


# ---- clients ----
class Air:
    def __init__(self):
        self.clients = []  # objects with .send(frame)

    def transmit(self, frame, sender=None):
        try:
            text = frame_to_tnc2(frame)
        except ValueError:
            text = '# undecodable frame ' + frame.hex()
        print(text, flush=True)
        for c in list(self.clients):
            if c is not sender:
                c.send(frame)


class KissClient:
    def __init__(self, air, writer):
        self.air, self.writer = air, writer

    def send(self, frame):
        body = frame.replace(bytes([FESC]), bytes([FESC, TFESC])).replace(bytes([FEND]), bytes([FESC, TFEND]))
        self.writer.write(bytes([FEND, 0x00]) + body + bytes([FEND]))

    async def run(self, reader):
        buf, esc = bytearray(), False
        while data := await reader.read(4096):
            for b in data:
                if b == FEND:
                    if len(buf) > 1 and buf[0] & 0x0F == 0:  # data frame (any port nibble)
                        self.air.transmit(bytes(buf[1:]), self)
                    buf, esc = bytearray(), False
                elif esc:
                    buf.append(FEND if b == TFEND else FESC if b == TFESC else b)
                    esc = False
                elif b == FESC:
                    esc = True
                else:
                    buf.append(b)


class AgwClient:
    HDR = struct.Struct('<B3xcxBx10s10sII')

    def __init__(self, air, writer):
        self.air, self.writer, self.raw = air, writer, False

    def reply(self, kind, data=b'', port=0):
        self.writer.write(self.HDR.pack(port, kind, 0, b'', b'', len(data), 0) + data)

    def send(self, frame):
        if self.raw:
            self.reply(b'K', b'\x00' + frame)

    async def run(self, reader):
        while True:
            head = await reader.readexactly(36)
            port, kind, _pid, call_from, _call_to, n, _ = self.HDR.unpack(head)
            data = await reader.readexactly(n) if n else b''
            if kind == b'k':
                self.raw = not self.raw
            elif kind == b'K' and len(data) > 1:
                self.air.transmit(data[1:], self)
            elif kind == b'R':
                self.reply(b'R', struct.pack('<II', 2005, 127))
            elif kind == b'G':
                self.reply(b'G', b'1;Port1 air stand-in;\x00')
            elif kind == b'X':
                self.writer.write(self.HDR.pack(port, b'X', 0, call_from, b'', 1, 0) + b'\x01')


async def main():
    ap = argparse.ArgumentParser(description='Radio channel stand-in (KISS TCP + AGW).')
    ap.add_argument('--host', default='127.0.0.1')
    ap.add_argument('--kiss', type=int, default=8001)
    ap.add_argument('--agw', type=int, default=8000)
    args = ap.parse_args()
    air = Air()

    def serve(cls, port):
        async def handle(reader, writer):
            client = cls(air, writer)
            air.clients.append(client)
            try:
                await client.run(reader)
            except (asyncio.IncompleteReadError, ConnectionError):
                pass
            finally:
                air.clients.remove(client)
                writer.close()
        return asyncio.start_server(handle, args.host, port)

    kiss = await serve(KissClient, args.kiss)
    agw = await serve(AgwClient, args.agw)
    print(f'# air kiss={kiss.sockets[0].getsockname()[1]} agw={agw.sockets[0].getsockname()[1]}', flush=True)

    loop = asyncio.get_running_loop()
    while line := await loop.run_in_executor(None, sys.stdin.readline):
        line = line.strip()
        if not line or line.startswith('#'):
            continue
        try:
            air.transmit(tnc2_to_frame(line))
        except ValueError as e:
            print(f'# bad line: {e}', flush=True)
    # stdin closed: keep serving until killed
    await asyncio.Event().wait()


if __name__ == '__main__':
    try:
        asyncio.run(main())
    except KeyboardInterrupt:
        pass
