#!/usr/bin/env python3
"""Stand-in for FiveM's server-build downloads (outside this project): GET /<stream>/linux.zip
answers an archive holding the FXServer stand-in (stubs/fivem/FXServer.py) as
alpine/opt/cfx-server/ld-musl-x86_64.so.1, the path the FiveM module runs on Linux.
Usage: fivem-release-server.py [port]  (default 8085; the module's ServerSettings.ReleaseServerURL points here)"""
import io, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STREAMS = ('recommended', 'optional', 'latest', 'critical')
SERVER = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'fivem', 'FXServer.py')


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.strip('/').split('/')
        if len(parts) != 2 or parts[0] not in STREAMS or parts[1] != 'linux.zip':
            self.send_response(404)
            self.end_headers()
            return
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, 'w') as archive:
            entry = zipfile.ZipInfo('alpine/opt/cfx-server/ld-musl-x86_64.so.1')
            entry.external_attr = 0o100755 << 16
            archive.writestr(entry, open(SERVER, 'rb').read())
        data = buffer.getvalue()
        self.send_response(200)
        self.send_header('Content-Type', 'application/zip')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8085), Handler).serve_forever()
