#!/usr/bin/env python3
"""Stand-in for the release server (outside this project): serves the version manifests
(manifest/<Platform>.json) and release archives (AMP/<Stream>/<Build>/AMP_<Platform>.zip) from a
folder, as plain files over HTTP.
Usage: release-server.py [port] [folder]  (default 8081 and ./release; Core.AMP.VersionManifestURL points here)"""
import functools
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
folder = sys.argv[2] if len(sys.argv) > 2 else 'release'
ThreadingHTTPServer(('127.0.0.1', port), functools.partial(SimpleHTTPRequestHandler, directory=folder)).serve_forever()
