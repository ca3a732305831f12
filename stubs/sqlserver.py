#!/usr/bin/env python3
"""Stand-in for SQL Server Express, the named instance that CreateDatabase creates its database in.

It speaks what Mono's System.Data.SqlClient asks of it, on loopback only: SQL Server Browser's answer (UDP 1434)
with the instance's TCP port; TDS's PRELOGIN without encryption and LOGIN7 (sa and its password only); the RPC
sp_databases; and SQL batches of the form CREATE DATABASE [name] ON (... FILENAME = N'...') LOG ON (... FILENAME =
N'...'), which create the data and log files (a backslash separates folders, as on Windows) and record the database
in catalog.json in the data folder. Any other statement gets an error.

Usage: sqlserver.py INSTANCE SA_PASSWORD DATA_FOLDER
"""
import json
import os
import re
import socket
import socketserver
import struct
import sys
import threading

INSTANCE, PASSWORD, DATA = sys.argv[1:4]
SERVER = socket.gethostname().upper() + "\\" + INSTANCE
CATALOG = os.path.join(DATA, "catalog.json")
SYSTEM_DATABASES = ["master", "model", "msdb", "tempdb"]
lock = threading.Lock()


def catalog():
    try:
        with open(CATALOG) as f:
            return json.load(f)
    except FileNotFoundError:
        return {}


def databases():
    return SYSTEM_DATABASES + sorted(catalog())


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind=0xFD, status=0, count=None):
    return struct.pack("<BHHQ", kind, status | (0x10 if count is not None else 0), 0, count or 0)


def error(number, text, state=1, severity=16):
    body = struct.pack("<iBBH", number, state, severity, len(text)) + text.encode("utf-16-le")
    return token(0xAA, body + b_varchar(SERVER) + b_varchar("") + struct.pack("<i", 1))


def create_database(match):
    name, files = match.group(1), [path.replace("\\", "/") for path in match.group(2, 3)]
    with lock:
        known = catalog()
        if name.lower() in (db.lower() for db in databases()):
            return error(1801, "Database '%s' already exists. Choose a different database name." % name)
        for path in files:
            if os.path.exists(path):
                return (error(5170, "Cannot create file '%s' because it already exists. Change the file path or "
                              "the file name, and retry the operation." % path) +
                        error(1802, "CREATE DATABASE failed. Some file names listed could not be created. Check "
                              "related errors."))
        for path in files:
            os.makedirs(os.path.dirname(path) or ".", exist_ok=True)
            open(path, "xb").close()
        known[name] = {"data": files[0], "log": files[1]}
        with open(CATALOG, "w") as f:
            json.dump(known, f, indent=2)
    return b""


CREATE_DATABASE = re.compile(r"\s*CREATE\s+DATABASE\s+\[?(\w+)\]?\s+ON\s+(?:PRIMARY\s*)?\([^)]*?FILENAME\s*=\s*N?'([^']*)'"
                             r"[^)]*\)\s*LOG\s+ON\s*\([^)]*?FILENAME\s*=\s*N?'([^']*)'[^)]*\)\s*;?\s*", re.I)


def batch(text):
    match = CREATE_DATABASE.fullmatch(text)
    if not match:
        return error(50000, "The SQL Server stand-in does not implement this statement: " + text.strip()[:100]) + done(status=2)
    answer = create_database(match)
    return answer + done(status=2 if answer else 0)


def rpc(name):
    if name.lower().split(".")[-1].strip("[]") != "sp_databases":
        return error(2812, "Could not find stored procedure '%s'." % name) + done(0xFE, status=2)
    columns = struct.pack("<HIHBH", 1, 0, 0, 0xE7, 256) + bytes.fromhex("0904d00034") + b_varchar("DATABASE_NAME")
    rows = b"".join(b"\xd1" + struct.pack("<H", 2 * len(db)) + db.encode("utf-16-le") for db in databases())
    return b"\x81" + columns + rows + done(0xFF, count=len(databases())) + b"\x79" + struct.pack("<i", 0) + done(0xFE)


class Connection(socketserver.BaseRequestHandler):
    packet_size = 4096

    def receive(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def read_message(self):
        message = b""
        while True:
            kind, status, length = struct.unpack(">BBH", self.receive(8)[:4])
            message += self.receive(length - 8)
            if status & 1:
                return kind, message

    def send(self, payload):
        size = self.packet_size - 8
        parts = [payload[i:i + size] for i in range(0, len(payload), size)]
        for number, part in enumerate(parts, 1):
            last = number == len(parts)
            self.request.sendall(struct.pack(">BBHHBB", 4, int(last), len(part) + 8, 0, number % 256, 0) + part)

    def prelogin(self, message):
        options, i = [], 0
        while message[i] != 0xFF:
            options.append(struct.unpack_from(">BHH", message, i))
            i += 5
        answers = []
        for option, offset, length in options:
            value = message[offset:offset + length]
            if option == 0:
                answers.append((0, bytes([15, 0, 7, 208, 0, 0])))
            elif option == 1:
                answers.append((1, b"\x02"))  # ENCRYPT_NOT_SUP
            elif option == 2:
                name = value.split(b"\0")[0].decode("ascii")
                answers.append((2, b"\x00" if name.lower() in ("", INSTANCE.lower()) else b"\x01"))
            elif option == 4:
                answers.append((4, b"\x00"))
        offset = 5 * len(answers) + 1
        header, body = b"", b""
        for option, value in answers:
            header += struct.pack(">BHH", option, offset + len(body), len(value))
            body += value
        self.send(header + b"\xff" + body)

    def login(self, message):
        def field(index):
            offset, length = struct.unpack_from("<HH", message, 36 + 4 * index)
            return message[offset:offset + 2 * length]
        user = field(1).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in field(2)).decode("utf-16-le")
        database = field(8).decode("utf-16-le") or "master"
        if user.lower() != "sa" or password != PASSWORD:
            self.send(error(18456, "Login failed for user '%s'." % user, severity=14) + done(status=2))
            return False
        size = str(struct.unpack_from("<I", message, 8)[0])
        ack = b"\x01" + message[4:8][::-1] + b_varchar("Microsoft SQL Server") + bytes([15, 0, 7, 208])
        self.send(token(0xE3, b"\x01" + b_varchar(database) + b_varchar("master")) +
                  token(0xE3, b"\x04" + b_varchar(size) + b_varchar(str(self.packet_size))) +
                  token(0xAD, ack) + done())
        self.packet_size = int(size)
        return True

    def handle(self):
        try:
            kind, message = self.read_message()
            if kind == 0x12:
                self.prelogin(message)
                kind, message = self.read_message()
            if kind != 0x10 or not self.login(message):
                return
            while True:
                kind, message = self.read_message()
                headers = struct.unpack_from("<I", message)[0]
                if kind == 0x01:
                    self.send(batch(message[headers:].decode("utf-16-le")))
                elif kind == 0x03:
                    length = struct.unpack_from("<H", message, headers)[0]
                    start = headers + 2
                    self.send(rpc(message[start:start + 2 * length].decode("utf-16-le")))
        except (EOFError, ConnectionError):
            pass


class Browser(socketserver.BaseRequestHandler):
    def handle(self):
        request, sock = self.request
        if request[:1] == b"\x04" and request[1:].split(b"\0")[0].decode("ascii").lower() == INSTANCE.lower():
            text = "ServerName;%s;InstanceName;%s;IsClustered;No;Version;15.0.2000.5;tcp;%d;;" % (
                socket.gethostname().upper(), INSTANCE, tds.server_address[1])
            sock.sendto(b"\x05" + struct.pack("<H", len(text)) + text.encode("ascii"), self.client_address)


if __name__ == "__main__":
    os.makedirs(DATA, exist_ok=True)
    socketserver.ThreadingTCPServer.daemon_threads = True
    tds = socketserver.ThreadingTCPServer(("127.0.0.1", 0), Connection)
    threading.Thread(target=tds.serve_forever, daemon=True).start()
    socketserver.UDPServer(("127.0.0.1", 1434), Browser).serve_forever()
