#!/usr/bin/env python3
# Stands in for the vendor's license server (src/Licensing.cs, Licensing.Server), which is not
# part of this project. It holds no key and issues nothing: every request, any path, GET or POST,
# is answered with a refusal. Point the app at it with SHM_LICENSE_SERVER=http://127.0.0.1:PORT.
# Usage: python3 stubs/LicenseServer/server.py [PORT]   (default 8642)
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = b"DENIED:This is a stand-in for the license server; it refuses every request."


class Refuse(BaseHTTPRequestHandler):
    def answer(self):
        # The request's body is read first, so the client's upload completes before the reply.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_GET = do_POST = answer

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8642), Refuse).serve_forever()
