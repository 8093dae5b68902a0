#!/usr/bin/env python3
# Stand-in for the activation (licence) server: answers the tool's JSON posts on
# http://127.0.0.1:PORT. It reports the functions its record file lists as activated, and,
# being a licence server stand-in, it always refuses activation (status 7, InvalidCodeError).
# Usage: python3 server.py PORT [DATAFILE]   (DATAFILE default: activated.conf beside this file)
import json, os, signal, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

REFUSED = {'status': 7, 'message': 'The licence code is not valid.'}
REFUSING = ('activationCodeCheck', 'getActivationDevices', 'getActivateCommand',
            'sendActivateFinish', 'sendActivateResult')


def load(path):
    record = {}
    for raw in open(path, encoding='utf-8'):
        line = raw.strip()
        if line and not line.startswith('#') and '=' in line:
            key, value = line.split('=', 1)
            record[key.strip()] = value.strip()
    return record


class Handler(BaseHTTPRequestHandler):
    record = {}

    def do_POST(self):
        name = urlsplit(self.path).path.rstrip('/').rsplit('/', 1)[-1]
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            posted = json.loads(body or b'{}')
        except ValueError:
            return self.answer(400, {'status': 1, 'message': 'The request is not JSON.'})
        if name in ('accessCheck', 'cancel'):
            self.answer(200, {'status': 0})
        elif name == 'getActivatedFunctionList':
            devices = []
            for d in posted.get('devices') or []:
                temp = d.get('tempId')
                activation = (temp[1:] if temp.startswith('T') else temp) if temp else d.get('activationId') or ''
                devices.append({'activationId': activation, 'tempId': temp or 'T' + activation,
                                'message': self.record.get(activation, ''), 'commandIds': []})
            self.answer(200, {'status': 0, 'devices': devices})
        elif name in REFUSING:
            self.answer(200, REFUSED)
        else:
            self.answer(404, {'status': 1, 'message': 'Unknown path.'})

    def answer(self, code, data):
        body = json.dumps(data).encode()
        self.send_response(code)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def main():
    port = int(sys.argv[1])
    data = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'activated.conf')
    Handler.record = load(data)
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    for sig in (signal.SIGTERM, signal.SIGINT):
        signal.signal(sig, lambda *_: sys.exit(0))
    main()
