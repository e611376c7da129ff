#!/usr/bin/env python3
"""Stand-in for the licence server (outside this project): answers the SOAP 1.1 contract of the
WCF proxy in CaldaNix (ActivationService.IService) and always refuses: every activation
answers NoSuchKey, and any other operation answers a SOAP fault.
Usage: licence-server.py [port]  (default 8082; the server's Core.AMP.LicenceServerURL points here)"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ENVELOPE = '<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>{}</s:Body></s:Envelope>'
REFUSAL = ('<{0}Response xmlns="http://tempuri.org/"><{0}Result xmlns:a="http://schemas.datacontract.org/2004/07/CaldaNixLicencing" '
           'xmlns:i="http://www.w3.org/2001/XMLSchema-instance"><a:ActivationID>00000000-0000-0000-0000-000000000000</a:ActivationID>'
           '<a:ActivationSuccessful>false</a:ActivationSuccessful><a:Data i:nil="true"/><a:State>NoSuchKey</a:State></{0}Result></{0}Response>')
FAULT = '<s:Fault><faultcode>s:Client</faultcode><faultstring xml:lang="en-US">The licence key was refused.</faultstring></s:Fault>'


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length', 0)))
        operation = self.headers.get('SOAPAction', '').strip('"').rsplit('/', 1)[-1]
        refused = operation in ('PerformActivation', 'RefreshActivation')
        body = ENVELOPE.format(REFUSAL.format(operation) if refused else FAULT).encode()
        self.send_response(200 if refused else 500)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8082), Handler).serve_forever()
