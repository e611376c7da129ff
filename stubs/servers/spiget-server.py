#!/usr/bin/env python3
"""Stand-in for the Spiget API (outside this project): serves categories, paged resources (with the
X-Total, X-Page-Size and X-Page-Index headers; pages count from 0) and single resources from a
data file.
Usage: spiget-server.py [port] [data file]  (default 8084 and spiget-data.json beside this script;
the store plugin's Spiget.APIAddress setting points at http://127.0.0.1:<port>/v2/)"""
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8084
with open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), 'spiget-data.json')) as f:
    data = json.load(f)


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, headers=()):
        payload = json.dumps(body).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, str(value))
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def paged(self, resources, query):
        size = int(query.get('size', 10))
        page = int(query.get('page', 0))
        sort = query.get('sort', '')
        if sort:
            resources = sorted(resources, key=lambda r: r.get(sort.lstrip('-+'), 0), reverse=sort.startswith('-'))
        self.reply(200, resources[page * size:(page + 1) * size], [('X-Total', len(resources)), ('X-Page-Size', size), ('X-Page-Index', page)])

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        path = url.path.removeprefix('/v2/')
        if path == 'categories':
            return self.reply(200, data['categories'])
        if path == 'resources':
            return self.paged(data['resources'], query)
        if m := re.fullmatch(r'categories/(\d+)/resources', path):
            return self.paged([r for r in data['resources'] if r['category']['id'] == int(m[1])], query)
        if m := re.fullmatch(r'resources/(\d+)', path):
            found = [r for r in data['resources'] if r['id'] == int(m[1])]
            return self.reply(200, found[0]) if found else self.reply(404, {'error': 'resource not found'})
        self.reply(404, {'error': 'not found'})


ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
