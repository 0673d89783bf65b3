#!/usr/bin/env python3
"""Stand-in for a slippy-map tile server (OpenStreetMap style), Python 3 standard library only.

Answers GET /{z}/{x}/{y}.png (0 <= x, y < 2^z) with a 256x256 PNG it draws for that tile: a
checker of 32-pixel squares whose colour follows x and y (so neighbouring tiles differ) with a
darker border line; every other path gets 404. Usage: python3 stubs/tiles/tiles.py [port]
(default 0 = pick a free one); prints "listening on 127.0.0.1:<port>". Point the program at it with
the setting map.tile_url = http://127.0.0.1:<port>/{z}/{x}/{y}.png
"""
import re
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SIZE = 256
TILE = re.compile(r'^/(\d+)/(\d+)/(\d+)\.png$')


def chunk(kind, data):
    return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data) & 0xFFFFFFFF)


def tile_png(z, x, y):
    base = ((x * 67 + z * 29) % 160 + 60, (y * 89 + z * 41) % 160 + 60, (x * 31 + y * 17) % 120 + 100)
    dark = tuple(c * 3 // 4 for c in base)
    rows = []
    for py in range(SIZE):
        row = bytearray(b'\x00')  # filter type None
        for px in range(SIZE):
            if px == 0 or py == 0:
                row += b'\x30\x30\x30'
            else:
                row += bytes(base if ((px >> 5) + (py >> 5)) % 2 == 0 else dark)
        rows.append(bytes(row))
    ihdr = struct.pack('>IIBBBBB', SIZE, SIZE, 8, 2, 0, 0, 0)  # 8-bit RGB
    return b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', ihdr) + chunk(b'IDAT', zlib.compress(b''.join(rows), 6)) + chunk(b'IEND', b'')


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        m = TILE.match(self.path)
        z, x, y = (int(g) for g in m.groups()) if m else (0, -1, -1)
        if not m or z > 22 or not (0 <= x < 1 << z and 0 <= y < 1 << z):
            self.send_error(404)
            return
        body = tile_png(z, x, y)
        self.send_response(200)
        self.send_header('Content-Type', 'image/png')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        print('%s %s' % (self.command, self.path), flush=True)


def main():
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
