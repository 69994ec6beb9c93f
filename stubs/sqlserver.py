#!/usr/bin/env python3
"""Stand-in for SQL Server (not the real server), and for its osql command.

  sqlserver.py serve PORT DATADIR     a TDS 7.4 server on 127.0.0.1:PORT with sqlite3 behind it
  sqlserver.py osql -S HOST,PORT -U USER -P PASSWORD -d DATABASE -i FILE
                                      runs FILE's GO-separated batches against that server

Databases are listed in DATADIR/master.db, reachable as sys.databases; each database is a
sqlite file at the place that RESTORE's MOVE gave it. No TLS: PRELOGIN answers NOT_SUP.
A backup is this stand-in's own plain text: "-- FILE <logical name> <physical name>" header
lines (the first is the data file), then the SQL that a restore runs.
Besides plain SQL it understands USE, RESTORE FILELISTONLY and RESTORE DATABASE ... MOVE.
"""
import os, re, socket, socketserver, sqlite3, struct, sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
ALL_HEADERS = struct.pack('<IIHQI', 22, 18, 2, 0, 1)
QUOTED = r"'((?:[^']|'')*)'"
USE = re.compile(r"\s*use\s+\[?([^\]\s;]+)\]?\s*;?\s*$", re.I)
FILELIST = re.compile(r"\s*restore\s+filelistonly\s+from\s+disk\s*=\s*" + QUOTED, re.I)
RESTORE = re.compile(r"\s*restore\s+database\s+\[((?:[^\]]|\]\])*)\]\s+from\s+disk\s*=\s*" + QUOTED, re.I)
MOVE = re.compile(r"move\s+" + QUOTED + r"\s+to\s+" + QUOTED, re.I)


class SqlError(Exception):
    pass


def unquote(text):
    return text.replace("''", "'")


def us(text, size='<B'):
    data = text.encode('utf-16-le')
    return struct.pack(size, len(data) // 2) + data


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, count=0, kind=0xFD):
    return struct.pack('<BHHQ', kind, status | (0x10 if count else 0), 0xC1, count)


def more(reply, on):
    """Sets or clears DONE_MORE in the reply's last DONE token."""
    return reply[:-12] + bytes([reply[-12] | 1 if on else reply[-12] & ~1]) + reply[-11:]


def error(message, number=50000):
    return token(0xAA, struct.pack('<iBB', number, 1, 16) + us(message, '<H') + us('sqlserver') + us('') + struct.pack('<i', 1))


def envchange_database(new, old):
    return token(0xE3, b'\x01' + us(new) + us(old))


def result(columns, rows):
    ints = [all(isinstance(r[i], int) for r in rows if r[i] is not None) and any(r[i] is not None for r in rows)
            for i in range(len(columns))]
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, is_int in zip(columns, ints):
        out += struct.pack('<IH', 0, 1) + (b'\x26\x08' if is_int else b'\xE7' + struct.pack('<H', 8000) + COLLATION) + us(name)
    for row in rows:
        out += b'\xD1'
        for value, is_int in zip(row, ints):
            if value is None:
                out += b'\x00' if is_int else b'\xFF\xFF'
            elif is_int:
                out += b'\x08' + struct.pack('<q', value)
            else:
                data = str(value).encode('utf-16-le')
                out += struct.pack('<H', len(data)) + data
    return out


def read_message(stream):
    """A whole message (its packets' payloads joined) from a socket's file: (type, payload)."""
    data = b''
    while True:
        header = stream.read(8)
        if len(header) < 8:
            return None, None
        data += stream.read(struct.unpack('>H', header[2:4])[0] - 8)
        if header[1] & 1:
            return header[0], data


def send_message(sock, kind, payload):
    chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b'']
    for number, chunk in enumerate(chunks, 1):
        last = 1 if number == len(chunks) else 0
        sock.sendall(struct.pack('>BBHHBB', kind, last, len(chunk) + 8, 0, number % 256, 0) + chunk)


def prelogin(options):
    offset = 5 * len(options) + 1
    header, data = b'', b''
    for kind, value in options:
        header += struct.pack('>BHH', kind, offset + len(data), len(value))
        data += value
    return header + b'\xFF' + data


def read_backup(path):
    try:
        with open(path, encoding='utf-8-sig') as f:
            text = f.read()
    except OSError as e:
        raise SqlError('Cannot open backup device %s: %s' % (path, e.strerror))
    files = re.findall(r'^-- FILE (\S+) (.+?)\s*$', text, re.M)
    if not files:
        raise SqlError('%s is not a backup of this server' % path)
    return files, text


def translate(sql):
    """T-SQL to sqlite: N'...' literals are plain literals there."""
    return re.sub(r"(?<![\w'])N'", "'", sql)


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.database = 'master'
        stream = self.request.makefile('rb')
        while True:
            kind, data = read_message(stream)
            if kind is None:
                return
            if kind == 0x12:
                reply = prelogin([(0, bytes([10, 50, 6, 64, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')])
            elif kind == 0x10:
                reply = self.login(data)
            elif kind == 0x01:
                reply = self.run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {})
            elif kind == 0x03:
                reply = self.rpc(data)
            else:
                reply = error('Unsupported request type %d' % kind) + done(2)
            send_message(self.request, 0x04, reply)

    def login(self, data):
        offset, length = struct.unpack_from('<HH', data, 68)
        database = data[offset:offset + 2 * length].decode('utf-16-le') or 'master'
        if database.lower() != 'master' and self.path(database) is None:
            return error('Cannot open database "%s" requested by the login. The login failed.' % database, 4060) + done(2)
        self.database = database
        return (envchange_database(database, 'master') + token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
                + token(0xAD, b'\x01' + bytes([0x74, 0, 0, 4]) + us('Microsoft SQL Server') + bytes([10, 50, 6, 64]))
                + done())

    def rpc(self, data):
        p = struct.unpack_from('<I', data)[0]
        length = struct.unpack_from('<H', data, p)[0]
        p += 4 if length == 0xFFFF else 2 + 2 * length
        p += 2
        values = []
        while p < len(data):  # parameters: name, status, then NVARCHAR type info and value
            name_length = data[p]
            name = data[p + 1:p + 1 + 2 * name_length].decode('utf-16-le')
            p += 2 + 2 * name_length
            if data[p] != 0xE7 or struct.unpack_from('<H', data, p + 1)[0] == 0xFFFF:
                return error('Unsupported parameter type 0x%02X' % data[p]) + done(2)
            size = struct.unpack_from('<H', data, p + 8)[0]
            values.append((name.lstrip('@'), None if size == 0xFFFF else data[p + 10:p + 10 + size].decode('utf-16-le')))
            p += 10 + (0 if size == 0xFFFF else size)
        # sp_executesql: the statement, the parameter declarations, then the parameters
        reply = self.run(values[0][1], dict(values[2:]), 0xFF)
        return more(reply, True) + b'\x79' + struct.pack('<i', 0) + done(reply[-12] & 2, 0, 0xFE)

    def path(self, database):
        with sqlite3.connect(self.server.master) as con:
            row = con.execute('select physical_name from databases where name=?', (database,)).fetchone()
        return row and row[0]

    def run(self, sql, params, kind=0xFD):
        try:
            match = USE.match(sql)
            if match:
                if match.group(1).lower() != 'master' and self.path(match.group(1)) is None:
                    raise SqlError("Database '%s' does not exist." % match.group(1))
                old, self.database = self.database, match.group(1)
                return envchange_database(self.database, old) + done(0, 0, kind)
            match = FILELIST.match(sql)
            if match:
                files, _ = read_backup(unquote(match.group(1)))
                rows = [(logical, physical, 'D' if i == 0 else 'L') for i, (logical, physical) in enumerate(files)]
                return result(['LogicalName', 'PhysicalName', 'Type'], rows) + done(0, len(rows), kind)
            match = RESTORE.match(sql)
            if match:
                self.restore(match.group(1).replace(']]', ']'), unquote(match.group(2)),
                             {unquote(a): unquote(b) for a, b in MOVE.findall(sql)})
                return done(0, 0, kind)
            return self.execute(sql, params, kind)
        except (sqlite3.Error, SqlError) as e:
            return error(str(e)) + done(2, 0, kind)

    def restore(self, database, backup, moves):
        if self.path(database) is not None:
            raise SqlError("Database '%s' already exists." % database)
        files, script = read_backup(backup)
        targets = [moves.get(logical, physical) for logical, physical in files]
        con = sqlite3.connect(targets[0])
        try:
            con.executescript(translate(script))
        except sqlite3.Error:
            con.close()
            os.remove(targets[0])
            raise
        con.close()
        for target in targets[1:]:
            open(target, 'a').close()
        with sqlite3.connect(self.server.master) as master:
            master.execute('insert into databases values (?, ?)', (database, targets[0]))

    def execute(self, sql, params, kind):
        path = None if self.database.lower() == 'master' else self.path(self.database)
        con = sqlite3.connect(path or ':memory:')
        try:
            con.execute('attach database ? as sys', (self.server.master,))
            reply = b''
            for statement in re.split(r';\s*$', translate(sql), flags=re.M):
                if statement.strip():
                    cursor = con.execute(statement, params)
                    if cursor.description:
                        rows = cursor.fetchall()
                        reply += result([c[0] for c in cursor.description], rows) + done(1, len(rows), kind)
                    else:
                        reply += done(1, max(cursor.rowcount, 0), kind)
            con.commit()
        finally:
            con.close()
        return more(reply or done(0, 0, kind), False)


def serve(port, datadir):
    os.makedirs(datadir, exist_ok=True)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', int(port)), Session)
    server.daemon_threads = True
    server.master = os.path.join(os.path.abspath(datadir), 'master.db')
    with sqlite3.connect(server.master) as con:
        con.execute('create table if not exists databases (name text primary key collate nocase, physical_name text)')
    server.serve_forever()


def replies(data):
    """The messages, rows and row counts of a reply, as osql prints them."""
    p, columns = 0, []
    while p < len(data):
        kind, p = data[p], p + 1
        if kind in (0xAA, 0xAB, 0xE3, 0xAD):
            size = struct.unpack_from('<H', data, p)[0]
            body, p = data[p + 2:p + 2 + size], p + 2 + size
            if kind in (0xAA, 0xAB):
                number, _, level, length = struct.unpack_from('<iBBH', body)
                text = body[8:8 + 2 * length].decode('utf-16-le')
                yield 'Error %d, Level %d: %s' % (number, level, text) if kind == 0xAA else text
        elif kind in (0xFD, 0xFE, 0xFF):
            status, _, count = struct.unpack_from('<HHQ', data, p)
            p += 12
            if status & 0x10:
                yield '(%d rows affected)' % count
        elif kind == 0x79:
            p += 4
        elif kind == 0x81:
            count, p, columns = struct.unpack_from('<H', data, p)[0], p + 2, []
            for _ in range(count):
                is_int = data[p + 6] == 0x26
                p += 8 if is_int else 14
                columns.append(is_int)
                p += 1 + 2 * data[p]
        elif kind == 0xD1:
            row = []
            for is_int in columns:
                size = data[p] if is_int else struct.unpack_from('<H', data, p)[0]
                p += 1 if is_int else 2
                if size == (0 if is_int else 0xFFFF):
                    row.append('NULL')
                    continue
                raw, p = data[p:p + size], p + size
                row.append(str(int.from_bytes(raw, 'little', signed=True)) if is_int else raw.decode('utf-16-le'))
            yield '\t'.join(row)
        else:
            yield 'Error: unexpected token 0x%02X' % kind
            return


def osql(args):
    options = dict(zip(args[::2], args[1::2]))
    host, _, port = options['-S'].partition(',')
    sock = socket.create_connection((host, int(port or 1433)))
    stream = sock.makefile('rb')
    send_message(sock, 0x12, prelogin([(0, bytes(6)), (1, b'\x02')]))
    read_message(stream)
    fields = ['osql', options.get('-U', ''), options.get('-P', ''), 'osql', host, '', 'osql', '', options.get('-d', '')]
    offsets, data = b'', b''
    for i, value in enumerate(fields):
        raw = value.encode('utf-16-le')
        if i == 2:
            raw = bytes((((b << 4) | (b >> 4)) & 0xFF) ^ 0xA5 for b in raw)
        offsets += struct.pack('<HH', 94 + len(data), len(value))
        data += raw
    offsets += bytes(6) + struct.pack('<HHHHHHI', 94 + len(data), 0, 94 + len(data), 0, 94 + len(data), 0, 0)
    fixed = struct.pack('<IIIIIIBBBBiI', 94 + len(data), 0x74000004, 4096, 0, os.getpid(), 0, 0xE0, 0x03, 0, 0, 0, 0x0409)
    send_message(sock, 0x10, fixed + offsets + data)
    messages = list(replies(read_message(stream)[1]))
    if any(m.startswith('Error') for m in messages):
        print('\n'.join(messages))
        return
    with open(options['-i'], encoding='utf-8-sig') as f:
        batches = re.split(r'^\s*GO\s*$', f.read(), flags=re.M | re.I)
    for batch in batches:
        if batch.strip():
            send_message(sock, 0x01, ALL_HEADERS + batch.encode('utf-16-le'))
            for line in replies(read_message(stream)[1]):
                print(line)


if __name__ == '__main__':
    if sys.argv[1] == 'serve':
        serve(sys.argv[2], sys.argv[3])
    else:
        osql(sys.argv[2:])
