#!/usr/bin/env python3
"""Stand-in for Trade Journal's release server (the real one cannot be had here).

Serves, on 127.0.0.1, a latest-release JSON document describing the installer file it is given
(its size and SHA-256 are computed at start) and the file itself:

    python3 stubs/release-feed/serve.py --version 9.0.0 --installer stubs/release-feed/installer.sh

then start the program with TRADEJOURNAL_UPDATE_FEED=http://127.0.0.1:8765/latest.json.
The installer is read again for every download, so changing the file after the start makes the
download fail its checksum check.
"""
import argparse
import datetime
import hashlib
import http.server
import json
import os
import urllib.parse

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("--version", required=True, help="version the feed announces, e.g. 9.0.0")
parser.add_argument("--installer", required=True, help="file served as the installer")
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--published", default=datetime.date.today().isoformat())
parser.add_argument("--notes", default="")
args = parser.parse_args()

installer = os.path.abspath(args.installer)
name = os.path.basename(installer)
with open(installer, "rb") as handle:
    content = handle.read()
release = {
    "Product": "TradeJournal",
    "Channel": "stable",
    "Version": args.version,
    "Published": args.published,
    "MinimumSupportedVersion": "0.0.0",
    "Url": "installer/" + urllib.parse.quote(name),
    "Sha256": hashlib.sha256(content).hexdigest(),
    "SizeBytes": len(content),
    "ReleaseNotes": args.notes,
}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.urlparse(self.path).path
        if path == "/latest.json":
            self.send(json.dumps(release).encode(), "application/json")
        elif path == "/" + release["Url"]:
            with open(installer, "rb") as handle:
                self.send(handle.read(), "application/octet-stream")
        else:
            self.send_error(404)

    def send(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"release feed: http://127.0.0.1:{args.port}/latest.json announces {args.version} ({name}, {release['SizeBytes']} bytes)", flush=True)
server.serve_forever()
