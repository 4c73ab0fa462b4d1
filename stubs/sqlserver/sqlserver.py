#!/usr/bin/env python3
"""STAND-IN for SQL Server: speaks enough TDS for PelriTra's SqlClient calls, over a SQLite file.

Not SQL Server. Runs and tests on this machine use it where the customer's SQL Server would stand.
- SQL batches and sp_executesql run in SQLite, parameters bound by name (@name); a SELECT answers
  its rows as NVARCHAR columns; an error answers an ERROR token.
- A procedure call (RPC by name, or an `execute <proc> @a,@b` statement) is recorded as one row of
  the SQLite table named after the procedure, a column per parameter (created as needed); it reports
  one row affected, output parameters come back NULL and the return status is 0. The customer's
  procedures themselves can't be had.
No TLS (PRELOGIN answers encryption NOT_SUP), no authentication: any login is accepted.

Usage: sqlserver.py DATABASE.sqlite [PORT]   (PORT defaults to 1433; listens on 127.0.0.1)
"""
import re
import socketserver
import sqlite3
import struct
import sys

DATABASE = sys.argv[1] if len(sys.argv) > 1 else 'sqlserver.sqlite'
PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
NVARCHAR, VARCHAR = 0xE7, 0xA7
EXECUTE = re.compile(r'^\s*exec(?:ute)?\s+([\w.\[\]]+)\s*(.*)$', re.I | re.S)


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def envchange(kind, new, old=b'\x00'):
    body = bytes([kind]) + new + old
    return b'\xE3' + struct.pack('<H', len(body)) + body


def done(token, status, count, cur_cmd=0xC1):
    if token == 0xFF:  # DONEINPROC: more tokens follow
        status |= 0x01
    return bytes([token]) + struct.pack('<HHQ', status, cur_cmd, count)


def nvarchar_value(value):
    if value is None:
        return b'\xFF\xFF'
    data = str(value)[:4000].encode('utf-16-le')
    return struct.pack('<H', len(data)) + data


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('stand-in') + b_varchar('') + struct.pack('<i', 1)
    return b'\xAA' + struct.pack('<H', len(body)) + body


class Reader:
    def __init__(self, data, pos):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def param(self):
        """Reads one RPC parameter: (name, value, is_output)."""
        name = self.take(self.unpack('<B') * 2).decode('utf-16-le').lstrip('@')
        output = self.unpack('<B') & 0x01
        kind = self.unpack('<B')
        if kind not in (NVARCHAR, VARCHAR):
            raise ValueError('parameter type 0x%02X is not supported by the stand-in' % kind)
        max_len = self.unpack('<H')
        self.take(5)
        encoding = 'utf-16-le' if kind == NVARCHAR else 'cp1252'
        if max_len == 0xFFFF:  # PLP: (n)varchar(max)
            if self.unpack('<Q') == 0xFFFFFFFFFFFFFFFF:
                return name, None, output
            chunks = b''
            size = self.unpack('<I')
            while size:
                chunks += self.take(size)
                size = self.unpack('<I')
            return name, chunks.decode(encoding), output
        size = self.unpack('<H')
        return name, (None if size == 0xFFFF else self.take(size).decode(encoding)), output


class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        kind, data = None, b''
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, data

    def recv_exact(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, kind, data):
        step = PACKET_SIZE - 8
        for i in range(0, max(len(data), 1), step):
            part = data[i:i + step]
            last = i + step >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        self.db = sqlite3.connect(DATABASE, isolation_level=None, timeout=30)
        while True:
            kind, data = self.read_message()
            if kind is None:
                break
            if kind == 0x12:  # PRELOGIN: version 11.0, encryption not supported, no MARS
                options = [(0, bytes([11, 0, 0x0C, 0x38, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
                offset, head, body = 5 * len(options) + 1, b'', b''
                for token, value in options:
                    head += struct.pack('>BHH', token, offset + len(body), len(value))
                    body += value
                self.send(0x04, head + b'\xFF' + body)
            elif kind == 0x10:  # LOGIN7
                ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('stand-in') + bytes([11, 0, 0, 0])
                self.send(0x04, envchange(1, b_varchar('master'), b_varchar('master'))
                          + envchange(7, bytes([5]) + COLLATION)
                          + envchange(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                          + b'\xAD' + struct.pack('<H', len(ack)) + ack + done(0xFD, 0, 0, 0))
            elif kind == 0x01:  # SQL batch
                sql = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le')
                self.send(0x04, self.run(sql, {}, 0xFD)[0])
            elif kind == 0x03:  # RPC
                self.send(0x04, self.rpc(Reader(data, struct.unpack('<I', data[:4])[0])))
            elif kind == 0x06:  # attention
                self.send(0x04, done(0xFD, 0x20, 0))
            else:
                self.send(0x04, error('request type 0x%02X is not supported by the stand-in' % kind) + done(0xFD, 0x02, 0))
        self.db.close()

    def rpc(self, reader):
        name_length = reader.unpack('<H')
        proc = 'sp_executesql' if name_length == 0xFFFF else reader.take(name_length * 2).decode('utf-16-le')
        if name_length == 0xFFFF:
            proc_id = reader.unpack('<H')
            if proc_id != 10:
                return error('procedure id %d is not supported by the stand-in' % proc_id) + done(0xFE, 0x02, 0)
        reader.take(2)  # option flags
        params = []
        try:
            while reader.pos < len(reader.data) and reader.data[reader.pos] not in (0x80, 0xFF):
                params.append(reader.param())
        except (ValueError, struct.error) as e:
            return error(str(e)) + done(0xFE, 0x02, 0)
        if proc.lower() == 'sp_executesql':
            tokens, failed = self.run(params[0][1], {n: v for n, v, _ in params[2:]}, 0xFF)
        else:
            tokens, failed = self.record(proc, [(n, v) for n, v, _ in params], 0xFF)
        for ordinal, (name, _, output) in enumerate(params):
            if output:  # output parameters come back NULL
                tokens += (b'\xAC' + struct.pack('<H', ordinal) + b_varchar('@' + name) + b'\x01'
                           + struct.pack('<IHBH', 0, 1, NVARCHAR, 8000) + COLLATION + b'\xFF\xFF')
        return tokens + struct.pack('<Bi', 0x79, 0) + done(0xFE, 0x02 if failed else 0, 0, 0xE0)

    def record(self, proc, params, done_token):
        """Records a procedure call as a row of the table named after it."""
        table = proc.split('.')[-1].strip('[]')
        try:
            self.db.execute('CREATE TABLE IF NOT EXISTS "%s" (called_at TEXT DEFAULT CURRENT_TIMESTAMP)' % table)
            have = {row[1].lower() for row in self.db.execute('PRAGMA table_info("%s")' % table)}
            for name, _ in params:
                if name.lower() not in have:
                    self.db.execute('ALTER TABLE "%s" ADD COLUMN "%s" TEXT' % (table, name))
                    have.add(name.lower())
            self.db.execute('INSERT INTO "%s" (called_at%s) VALUES (CURRENT_TIMESTAMP%s)'
                            % (table, ''.join(', "%s"' % name for name, _ in params), ', ?' * len(params)),
                            [value for _, value in params])
        except sqlite3.Error as e:
            return error(str(e)) + done(done_token, 0x02, 0), True
        return done(done_token, 0x10, 1, 0xC3), False

    def run(self, sql, params, done_token):
        """Runs one statement: rows for a SELECT, a count otherwise, an ERROR token on failure."""
        call = EXECUTE.match(sql)
        if call:
            args = []
            for i, arg in enumerate(a for a in call.group(2).split(',') if a.strip()):
                left, eq, right = arg.partition('=')
                value = (right if eq else left).strip()
                name = left.strip() if eq or value.startswith('@') else 'arg%d' % i
                args.append((name.lstrip('@'), params.get(value[1:]) if value.startswith('@') else value.strip("'")))
            return self.record(call.group(1), args, done_token)
        try:
            cursor = self.db.execute(sql, params)
        except sqlite3.Error as e:
            return error(str(e)) + done(done_token, 0x02, 0), True
        if cursor.description is None:
            return done(done_token, 0x10, max(cursor.rowcount, 0), 0xC5), False
        meta = struct.pack('<H', len(cursor.description))
        for column in cursor.description:
            meta += struct.pack('<IHBH', 0, 1, NVARCHAR, 8000) + COLLATION + b_varchar(column[0])
        rows = cursor.fetchall()
        body = b''.join(b'\xD1' + b''.join(nvarchar_value(v) for v in row) for row in rows)
        return b'\x81' + meta + body + done(done_token, 0x10, len(rows)), False


if __name__ == '__main__':
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 1433
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler).serve_forever()
