"""Stand-in for PocketLab's key server, which can't be had here.
It refuses every key, always, with the error answer that Core reads: HTTP 403 and {"error": "..."}.
Start: python3 stubs/keyserver.py PORT (listens on 127.0.0.1 only)."""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"error": "Ключ не принят сервером: проверьте его или напишите в поддержку."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST


HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
