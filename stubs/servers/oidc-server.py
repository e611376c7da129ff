#!/usr/bin/env python3
"""Stand-in for an OIDC identity provider (outside this project). It knows one client and one user,
approves every authorization request for that user at once (redirecting back with a code), and
serves the token, userinfo and logout endpoints that the server's Login.OIDC* settings point at.
Usage: oidc-server.py [port] [client_id] [client_secret] [username]
  (defaults 8083, amp, amp-secret, oidcuser; the ID token is signed HS256 with the client secret)"""
import base64, hashlib, hmac, json, secrets, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

port, client_id, client_secret, username = (sys.argv[1:] + ['8083', 'amp', 'amp-secret', 'oidcuser'][len(sys.argv) - 1:])[:4]
port = int(port)
codes, access_tokens = {}, {}
claims = {'sub': 'sub-' + username, 'preferred_username': username, 'email': username + '@idp.test', 'groups': ['amp-users']}


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b'=').decode()


def id_token(nonce):
    header = b64url(json.dumps({'alg': 'HS256', 'typ': 'JWT'}).encode())
    body = dict(claims, iss=f'http://127.0.0.1:{port}', aud=client_id, iat=int(time.time()), exp=int(time.time()) + 300, nonce=nonce)
    payload = b64url(json.dumps(body).encode())
    signature = hmac.new(client_secret.encode(), f'{header}.{payload}'.encode(), hashlib.sha256).digest()
    return f'{header}.{payload}.{b64url(signature)}'


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None, location=None):
        data = json.dumps(body).encode() if body is not None else b''
        self.send_response(status)
        if location:
            self.send_header('Location', location)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == '/authorize':
            if query.get('client_id') != client_id:
                return self.reply(400, {'error': 'unauthorized_client'})
            code = secrets.token_hex(16)
            codes[code] = (query.get('nonce', ''), query.get('redirect_uri', ''))
            return self.reply(302, location=query['redirect_uri'] + '?' + urlencode({'code': code, 'state': query.get('state', '')}))
        if url.path == '/userinfo':
            token = self.headers.get('Authorization', '')[7:]
            return self.reply(200, claims) if token in access_tokens else self.reply(401, {'error': 'invalid_token'})
        if url.path == '/logout':
            return self.reply(200, {'logged_out': True})
        self.reply(404, {'error': 'not_found'})

    def do_POST(self):
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers.get('Content-Length', 0))).decode()).items()}
        if urlparse(self.path).path != '/token':
            return self.reply(404, {'error': 'not_found'})
        if form.get('client_id') != client_id or form.get('client_secret') != client_secret:
            return self.reply(401, {'error': 'invalid_client'})
        nonce, redirect_uri = codes.pop(form.get('code'), (None, None))
        if nonce is None or redirect_uri != form.get('redirect_uri'):
            return self.reply(400, {'error': 'invalid_grant'})
        token = secrets.token_hex(16)
        access_tokens[token] = True
        self.reply(200, {'access_token': token, 'token_type': 'Bearer', 'id_token': id_token(nonce)})


ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
