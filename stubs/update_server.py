#!/usr/bin/env python3
"""Stand-in for the Mivador update API and download server, over HTTPS on 127.0.0.1.

Usage: update_server.py PORT PUBLISH_DIR CERT_DIR
PUBLISH_DIR/<name>/ holds <code>-desktop-setup-<version>.exe files; the highest version is that
folder's latest build. CERT_DIR gets cert.pem and key.pem, a self-signed certificate for
localhost made with openssl when they are missing.
  GET  .../<name>/latest.json  the latest build of <name> as JSON (404 where there is none)
  GET  .../<name>/<file>       the file, with Range: bytes=N- (206, or 416 from its end on)
  POST any path                the update API: {"product", "version", ...} -> update or not
Anything else answers 404.
"""
import hashlib
import json
import os
import re
import ssl
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SETUP = re.compile(r"^[a-z0-9]+-desktop-setup-(\d+(?:\.\d+)*)\.exe$", re.IGNORECASE)


def version_key(text):
    return tuple(int(p) for p in text.split("."))


def latest(root, name, host):
    folder = os.path.join(root, name)
    if not name or not os.path.isdir(folder):
        return None
    builds = [(version_key(m.group(1)), m.group(1), f)
              for f in os.listdir(folder) for m in [SETUP.match(f)] if m]
    if not builds:
        return None
    _, version, file = max(builds)
    path = os.path.join(folder, file)
    with open(path, "rb") as fh:
        sha = hashlib.sha256(fh.read()).hexdigest()
    size = os.path.getsize(path)
    build = {"version": version, "url": "https://%s/%s/%s" % (host, name, file), "sha256": sha,
             "size": size, "file_size": size, "edition": "lite" if name == "bridge-lite" else "full"}
    if name not in ("bridge", "bridge-lite"):
        bridge = latest(root, "bridge", host)
        if bridge:
            build["bridge"] = bridge
    return build


class Handler(BaseHTTPRequestHandler):
    root = "."

    def answer(self, code, body=b"", ctype="application/json", headers=()):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def host(self):
        return self.headers.get("Host") or "localhost:%d" % self.server.server_port

    def do_GET(self):
        parts = [p for p in self.path.split("?")[0].split("/") if p]
        if len(parts) < 2 or parts[-1] in ("..", ".") or parts[-2] in ("..", "."):
            return self.answer(404)
        name, file = parts[-2], parts[-1]
        if file == "latest.json":
            build = latest(self.root, name, self.host())
            return self.answer(200, json.dumps(build).encode()) if build else self.answer(404)
        path = os.path.join(self.root, name, file)
        if not os.path.isfile(path):
            return self.answer(404)
        with open(path, "rb") as fh:
            data = fh.read()
        m = re.match(r"bytes=(\d+)-$", self.headers.get("Range", ""))
        if not m:
            return self.answer(200, data, "application/octet-stream")
        start = int(m.group(1))
        if start >= len(data):
            return self.answer(416, headers=[("Content-Range", "bytes */%d" % len(data))])
        return self.answer(206, data[start:], "application/octet-stream",
                           [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))])

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            req = json.loads(body)
            build = latest(self.root, str(req.get("product", "")).lower(), self.host())
            newer = build is not None and version_key(build["version"]) > version_key(req.get("version") or "0")
        except (ValueError, AttributeError):
            return self.answer(400, json.dumps({"status": "error"}).encode())
        ans = {"status": "success", "update": newer}
        if newer:
            ans["build"] = build
        self.answer(200, json.dumps(ans).encode())


def main():
    port, root, certs = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    cert, key = os.path.join(certs, "cert.pem"), os.path.join(certs, "key.pem")
    if not os.path.exists(cert):
        os.makedirs(certs, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", key, "-out", cert], check=True, stderr=subprocess.DEVNULL)
    Handler.root = root
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print("serving %s on https://localhost:%d" % (root, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
