#!/usr/bin/env python3
# Stand-in for the backend's plugin-version and download endpoints, on loopback ([::1]) only.
#   python3 plugin_backend.py VERSION FILE [PORT]
# prints its base URL (http://[::1]:PORT) once listening. GET /api/revit/plugin-version answers
# {"version": VERSION, "download_url": BASE/download/<file name>} and is refused (401) without an
# X-API-Key header; GET /download/<file name> serves FILE. A FILE that is a URL is answered as the
# download_url itself (a download on another host). The updater skips localhost and
# 127.0.0.1 backends, so point the stored credentials' base_url at this [::1] URL.
import json, os, socket, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

version, path = sys.argv[1], sys.argv[2]
name = os.path.basename(path)


class Server(ThreadingHTTPServer):
    address_family = socket.AF_INET6


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        route = urlsplit(self.path).path
        if route == "/api/revit/plugin-version":
            if not self.headers.get("X-API-Key"):
                return self.answer(401, b'{"detail": "missing API key"}', "application/json")
            url = path if "://" in path else f"{base}/download/{name}"
            body = {"version": version, "download_url": url}
            return self.answer(200, json.dumps(body).encode(), "application/json")
        if route == "/download/" + name:
            with open(path, "rb") as f:
                return self.answer(200, f.read(), "application/octet-stream")
        self.answer(404, b"not found", "text/plain")

    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = Server(("::1", int(sys.argv[3]) if len(sys.argv) > 3 else 0), Handler)
base = f"http://[::1]:{server.server_address[1]}"
print(base, flush=True)
server.serve_forever()
