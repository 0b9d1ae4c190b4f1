#!/usr/bin/env python3
"""Stand-in for the vendor's panel API, which is a licence server: it refuses every activation.

Each action is a POST of a JSON object to <base>/<action>, answered with a JSON object.
ativar, teste, convite, download and convidado are always refused (403 with erro). acesso
answers 402 (unpaid) unless the panel was started with --credencial and --ate, and then only
for that credential; link answers for that credential only; chave never has a key.

    panel.py --listen H:P [--credencial C --ate ISO-8601 [--plano P]]"""
import argparse
import hashlib
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = {
    'ativar': 'Código de ativação não reconhecido.',
    'teste': 'Código de teste não reconhecido.',
    'convite': 'Este convite não é válido.',
    'download': 'Este download não está vinculado a uma assinatura.',
    'convidado': 'Código de teste USB não reconhecido.',
}


class Panel(BaseHTTPRequestHandler):
    def do_POST(self):
        action = self.path.rstrip('/').rsplit('/', 1)[-1]
        try:
            body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        except ValueError:
            return self.answer(400, {'erro': 'Pedido inválido.'})
        known = options.credencial is not None and body.get('credencial') == options.credencial
        if action in REFUSALS:
            self.answer(403, {'erro': REFUSALS[action]})
        elif action == 'acesso':
            if known:
                self.answer(200, {'plano': options.plano, 'ate': options.ate})
            else:
                self.answer(402, {'erro': 'O acesso ao MIFIX terminou. Renove o plano no painel.'})
        elif action == 'link':
            if known:
                room = hashlib.sha256(options.credencial.encode()).hexdigest()[:12]
                self.answer(200, {'link': 'http://%s:%d/cliente/%s' % (self.server.server_address[:2] + (room,))})
            else:
                self.answer(403, {'erro': 'Credencial não reconhecida.'})
        elif action == 'chave':
            self.answer(200, {'chave': None})
        else:
            self.answer(404, {'erro': 'Ação desconhecida.'})

    def answer(self, status, content):
        data = json.dumps(content).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    parser = argparse.ArgumentParser()
    parser.add_argument('--listen', required=True)
    parser.add_argument('--credencial')
    parser.add_argument('--ate')
    parser.add_argument('--plano', default='')
    options = parser.parse_args()
    host, port = options.listen.rsplit(':', 1)
    ThreadingHTTPServer((host, int(port)), Panel).serve_forever()
