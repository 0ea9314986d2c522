#!/usr/bin/env python3
"""Stand-in for RalteLio's update feed (the real one, https://ftpapp.example/updates/release.json, can't be had).

Serves a folder over plain HTTP on 127.0.0.1: its release.json, the document SoftwareUpdate reads
({"version", "notes", "installer" (absolute, or relative to release.json), "sha256" (hex of the installer)}),
and the installer it names. Usage: serve.py [FOLDER (default: feed/ beside this file)] [PORT (default: 0 = a free one)].
Prints the port it listens on as its first line, then serves until killed.
Point the app at it with RALTELIO_UPDATE_FEED=http://127.0.0.1:PORT/release.json.
"""
import functools, http.server, os, sys

folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "feed")
port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
    print(server.server_address[1], flush=True)
    server.serve_forever()
