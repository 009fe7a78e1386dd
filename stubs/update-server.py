#!/usr/bin/env python3
"""Stand-in for the relay's update service (https://remote.example): HTTPS on localhost.

Usage: update-server.py PORT RELEASE INSTALLER
GET /api/updates/<app>?version=<v> answers the manifest of the release, computed from the installer
file, with updateAvailable true only when <v> is older than RELEASE; GET /download/<app path> serves
the installer's bytes; anything else is 404. On first start it makes a certificate for localhost in
stubs/run/; each start trusts it for Mono with `cert-sync --user`."""
import hashlib
import http.server
import json
import os
import ssl
import subprocess
import sys
import urllib.parse

APPS = {"client": ("client", "/download/client"),
        "technician": ("technician", "/download/technician"),
        "accountscontroller": ("accountsController", "/download/accounts-controller"),
        "accounts-controller": ("accountsController", "/download/accounts-controller")}
PORT, RELEASE, INSTALLER = int(sys.argv[1]), sys.argv[2], sys.argv[3]
RUN = os.path.join(os.path.dirname(os.path.abspath(__file__)), "run")
CERT, KEY = os.path.join(RUN, "localhost.pem"), os.path.join(RUN, "localhost.key")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        with open(INSTALLER, "rb") as installer:
            data = installer.read()
        parts = url.path.split("/")
        if len(parts) == 4 and url.path.startswith("/api/updates/") and parts[3].lower() in APPS:
            app, download = APPS[parts[3].lower()]
            version = urllib.parse.parse_qs(url.query).get("version", [""])[0]
            newer = len(version) == 14 and version.isdigit() and version < RELEASE
            body = json.dumps({"app": app, "version": RELEASE, "updateAvailable": newer,
                               "sha256": hashlib.sha256(data).hexdigest(), "size": len(data),
                               "downloadUrl": download}).encode()
            kind = "application/json"
        elif url.path in [download for _, download in APPS.values()]:
            body, kind = data, "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if not os.path.exists(CERT):
    # cert-sync replaces the user's trusted list and tells certificates apart by subject, so each
    # new certificate gets a subject of its own, and each start trusts this checkout's again.
    os.makedirs(RUN, exist_ok=True)
    subject = "/CN=localhost/O=WelmeVo stand-in " + os.urandom(4).hex()
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", subject,
                    "-addext", "subjectAltName=DNS:localhost", "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", CERT], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server = http.server.ThreadingHTTPServer(("localhost", PORT), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
