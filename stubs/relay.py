#!/usr/bin/env python3
"""Stand-in for the tunnel relay.

Protocol (UTF-8 lines ending in \\n): the client sends `MIFIX <credential>`; the relay answers
`OK <public address>`, `TRIAL <message>` (credentials given to --ended) or `DENIED <message>`
(unknown ones). For each connection to the session's public listener it sends `OPEN <id>`; the
client opens a new connection, sends `DATA <id>`, and the two are joined.

    relay.py --listen H:P --public H:P [--accept CRED...] [--ended CRED...]

A public port of 0 takes a free one. The public listener closes with its control connection."""
import argparse
import itertools
import socket
import threading

pending = {}
lock = threading.Lock()
ids = itertools.count(1)


def address(text):
    host, port = text.rsplit(':', 1)
    return host, int(port)


def pipe(source, target):
    try:
        while True:
            data = source.recv(65536)
            if not data:
                break
            target.sendall(data)
    except OSError:
        pass
    for end in (source, target):
        try:
            end.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        end.close()


def join(first, second):
    threading.Thread(target=pipe, args=(first, second), daemon=True).start()
    threading.Thread(target=pipe, args=(second, first), daemon=True).start()


def session(control, public):
    listener = socket.create_server(public)
    host, port = listener.getsockname()[:2]
    control.sendall(('OK %s:%d\n' % (host, port)).encode())
    customers = {}

    def accept():
        while True:
            try:
                customer, _ = listener.accept()
            except OSError:
                return
            number = str(next(ids))
            with lock:
                pending[number] = customers[number] = customer
            try:
                control.sendall(('OPEN %s\n' % number).encode())
            except OSError:
                customer.close()

    threading.Thread(target=accept, daemon=True).start()
    try:
        while control.recv(1024):
            pass
    except OSError:
        pass
    # shutdown wakes the accepting thread, so the public port is free again at once.
    listener.shutdown(socket.SHUT_RDWR)
    listener.close()
    with lock:
        for number, customer in customers.items():
            pending.pop(number, None)
            customer.close()


def readline(connection):
    line = b''
    while not line.endswith(b'\n'):
        byte = connection.recv(1)
        if not byte:
            break
        line += byte
    return line.decode('utf-8', 'replace').strip()


def serve(connection, options):
    words = readline(connection).split(' ', 1)
    if len(words) != 2:
        connection.close()
        return
    if words[0] == 'DATA':
        with lock:
            customer = pending.pop(words[1], None)
        if customer is None:
            connection.close()
        else:
            join(connection, customer)
        return
    if words[0] != 'MIFIX':
        connection.close()
    elif words[1] in options.ended:
        connection.sendall('TRIAL O teste do MIFIX terminou.\n'.encode())
        connection.close()
    elif words[1] not in options.accept:
        connection.sendall('DENIED Este PC não está ativado para conectar.\n'.encode())
        connection.close()
    else:
        session(connection, address(options.public))
        connection.close()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--listen', required=True, type=address)
    parser.add_argument('--public', required=True)
    parser.add_argument('--accept', nargs='*', default=[])
    parser.add_argument('--ended', nargs='*', default=[])
    options = parser.parse_args()
    server = socket.create_server(options.listen)
    while True:
        connection, _ = server.accept()
        threading.Thread(target=serve, args=(connection, options), daemon=True).start()


if __name__ == '__main__':
    main()
