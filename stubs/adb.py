#!/usr/bin/env python3
"""Stand-in for the adb server on 127.0.0.1:5037: answers the host protocol's host:devices-l
with the lines of --devices FILE (read at each request; no file: no devices).

    adb.py --devices FILE"""
import argparse
import socketserver


class Adb(socketserver.BaseRequestHandler):
    def handle(self):
        length = int(self.receive(4), 16)
        if self.receive(length) != b'host:devices-l':
            self.request.sendall(self.framed(b'FAIL', b'unknown host service'))
            return
        try:
            with open(options.devices, 'rb') as source:
                devices = source.read()
        except OSError:
            devices = b''
        self.request.sendall(self.framed(b'OKAY', devices))

    def receive(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                raise ConnectionError('closed')
            data += chunk
        return data

    @staticmethod
    def framed(status, payload):
        return status + b'%04X' % len(payload) + payload


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    parser = argparse.ArgumentParser()
    parser.add_argument('--devices', required=True)
    options = parser.parse_args()
    Server(('127.0.0.1', 5037), Adb).serve_forever()
