# Stand-in for the studio backend (an AI model server): serves on --host/--port, answers GET with
# a small page naming the path and query asked for, and POST /api/system/release-vram with JSON.
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, kind, body):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        self.answer(200, "text/html", f"<html><body>studio stand-in: path {url.path} query {url.query}</body></html>")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        print(f"studio_server: POST {self.path} {body}", flush=True)
        if self.path == "/api/system/release-vram":
            self.answer(200, "application/json", json.dumps({"released": True}))
        else:
            self.answer(404, "application/json", json.dumps({"error": "not found"}))

    def log_message(self, *args):
        pass


parser = argparse.ArgumentParser()
parser.add_argument("--host", default="127.0.0.1")
parser.add_argument("--port", type=int, default=7860)
args = parser.parse_args()
server = HTTPServer((args.host, args.port), Handler)
print(f"studio_server: pid {os.getpid()} listening on {args.host}:{args.port}", flush=True)
server.serve_forever()
