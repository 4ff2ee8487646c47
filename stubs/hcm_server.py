#!/usr/bin/env python3
# Stand-in for the hosted HCM server, which can't be had here: serves GET /api/relay/config,
# answering with the config that relay-configs.json (beside this file) holds for the
# X-Relay-Key header, or 401 for an unknown key. Usage: python3 stubs/hcm_server.py PORT
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from pathlib import Path

CONFIGS = json.loads((Path(__file__).parent / "relay-configs.json").read_text())


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/api/relay/config":
            return self.send_error(404)
        config = CONFIGS.get(self.headers.get("X-Relay-Key"))
        if config is None:
            return self.send_error(401)
        body = json.dumps(config).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
