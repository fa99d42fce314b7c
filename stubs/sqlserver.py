#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TDS server for ADCS's runs and tests, no database engine.

Usage: python3 stubs/sqlserver.py <port> <admin user> <admin password>
Listens on 127.0.0.1:<port> (Data Source=localhost,<port>). It accepts the admin login and each login that
CREATE LOGIN <name> WITH PASSWORD = '<password>' makes, and refuses any other. It keeps the set of databases
(CREATE DATABASE / DROP DATABASE), answers the parameterized lookups in sys.databases from it and refuses a USE
of a database that it doesn't hold. Every other statement is acknowledged. Each statement received is printed.
"""
import re
import socketserver
import struct
import sys
import threading

lock = threading.Lock()
logins = {}
databases = {'master'}


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status=0, rowcount=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, rowcount)


def error(number, message):
    body = struct.pack('<iBB', number, 1, 14) + struct.pack('<H', len(message)) + message.encode('utf-16-le')
    body += b_varchar('ADCS') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body + done(0x0002)


def int_row(value):
    meta = struct.pack('<BHIH', 0x81, 1, 0, 0x0001) + bytes([0x26, 4]) + b_varchar('database_id')
    return meta + struct.pack('<BBi', 0xD1, 4, value) + done(0x0010, 1)


def prelogin():
    version = bytes([16, 0, 0, 0, 0, 0])  # VERSION 16.0
    options = struct.pack('>BHH', 0x00, 11, len(version)) + struct.pack('>BHH', 0x01, 11 + len(version), 1) + b'\xff'
    return options + version + b'\x02'  # ENCRYPTION: not supported


def login7(payload):
    def field(offset):
        start, length = struct.unpack_from('<HH', payload, offset)
        return payload[start:start + 2 * length]
    user = field(40).decode('utf-16-le')
    password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode('utf-16-le')
    print('LOGIN %s' % user, flush=True)
    with lock:
        accepted = logins.get(user.lower()) == password
    if not accepted:
        return error(18456, "Login failed for user '%s'." % user)
    collation = struct.pack('<BHBB', 0xE3, 8, 7, 5) + bytes([0x09, 0x04, 0xD0, 0x00, 0x34]) + b'\x00'
    loginack = bytes([1]) + bytes([0x74, 0, 0, 4]) + b_varchar('ADCS stand-in') + bytes([16, 0, 0, 0])
    return collation + struct.pack('<BH', 0xAD, len(loginack)) + loginack + done()


def rpc(payload):
    """sp_executesql: the statement, the declarations, then the values of NVARCHAR parameters."""
    pos = struct.unpack_from('<I', payload, 0)[0] + 6  # ALL_HEADERS, 0xFFFF, the proc id and 2 flag bytes
    values = []
    while pos < len(payload):
        pos += 2 + 2 * payload[pos]  # name length, name and status byte
        # NVARCHAR: type, max length, collation, then length and text
        length, pos = struct.unpack_from('<H', payload, pos + 8)[0], pos + 10
        null = length == 0xFFFF
        values.append(None if null else payload[pos:pos + length].decode('utf-16-le'))
        pos += 0 if null else length
    names = re.findall(r'(@\w+)\s', values[1] or '')
    return run(values[0], dict(zip(names, values[2:])))


def run(statement, parameters):
    print(statement, parameters or '', flush=True)
    name = lambda quoted: quoted.replace(']]', ']')
    with lock:
        for login, password in re.findall(r"CREATE LOGIN (\S+) WITH PASSWORD = '((?:[^']|'')*)'", statement, re.I):
            logins[login.lower()] = password.replace("''", "'")
        for db in re.findall(r'DROP DATABASE \[((?:[^\]]|\]\])*)\]', statement, re.I):
            databases.discard(name(db))
        for db in re.findall(r'CREATE DATABASE \[((?:[^\]]|\]\])*)\]', statement, re.I):
            if name(db) in databases:
                return error(1801, "Database '%s' already exists. Choose a different database name." % name(db))
            databases.add(name(db))
        used = re.match(r'\s*USE \[((?:[^\]]|\]\])*)\]', statement, re.I)
        if used and name(used.group(1)) not in databases:
            return error(911, "Database '%s' does not exist." % name(used.group(1)))
        lookup = re.search(r'^\s*SELECT .* FROM sys\.databases WHERE name = (@\w+)', statement, re.I)
        if lookup:
            return int_row(5) if parameters.get(lookup.group(1)) in databases else done(0x0010)
    return done()


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            kind, message = None, b''
            while True:
                header = self.receive(8)
                if header is None:
                    return
                kind, status, length = struct.unpack('>BBH', header[:4])
                message += self.receive(length - 8) or b''
                if status & 0x01:
                    break
            if kind == 0x12:
                reply = prelogin()
            elif kind == 0x10:
                reply = login7(message)
            elif kind == 0x01:
                reply = run(message[struct.unpack_from('<I', message, 0)[0]:].decode('utf-16-le'), {})
            elif kind == 0x03:
                reply = rpc(message)
            else:
                reply = done()
            self.request.sendall(struct.pack('>BBHHBB', 0x04, 0x01, 8 + len(reply), 0, 1, 0) + reply)

    def receive(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data


if __name__ == '__main__':
    port, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    logins[user.lower()] = password
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Connection)
    server.daemon_threads = True
    print('SQL Server stand-in on 127.0.0.1:%d' % port, flush=True)
    server.serve_forever()
