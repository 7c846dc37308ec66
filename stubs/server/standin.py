#!/usr/bin/env python3
# Stand-in server for the outside servers the program talks to, run on this machine for runs and tests.
# It plays:
#   - the developer's report endpoint: POST /report stores each request body in <data>/reports/ as a file named
#     after its X-Kind and X-Name headers;
#   - the bot's subscription server: GET /sub/<name> answers with <data>/sub/<name> and the response headers
#     written in <data>/sub/<name>.headers ("Header: value" lines); 404 when the file is missing;
#   - the update server: GET /update/<path> answers with the file <data>/update/<path> (release index, package);
#   - the internet hosts the program names, chosen by the Host header: www.gstatic.com (/generate_204 -> 204),
#     api.ipify.org (the caller's address as text), ya.ru (a small HTML page);
#   - with --servers, the subscription's VPN servers as far as reachability goes: each listed TCP port accepts and
#     holds connections (the sing-box stand-in uses an entry only while its server answers at its address).
# Those hosts are https in the program, so the same handler also listens with TLS, using a local test certificate
# authority and a server certificate made once with the openssl CLI in <data>/state/ (trust.sh makes the names
# reach 127.0.0.1 and makes the system and Mono trust that authority).
# Usage: python3 standin.py --data <dir> [--http-port N] [--https-port N] [--bind ADDR]
#        [--servers PORT,PORT-PORT] [--init]
import argparse
import os
import socket
import ssl
import subprocess
import sys
import threading
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

TLS_HOSTS = ["www.gstatic.com", "api.ipify.org", "ya.ru"]
YA_PAGE = """<!DOCTYPE html>
<html lang="ru"><head><meta charset="utf-8"><title>Яндекс</title></head>
<body><h1>Яндекс</h1><p>Страница поиска.</p></body></html>
"""
_lock = threading.Lock()


def make_certs(state):
    """Makes the test CA and a server certificate for TLS_HOSTS, localhost and 127.0.0.1, once."""
    ca_key, ca_crt = os.path.join(state, "ca.key"), os.path.join(state, "ca.crt")
    key, csr, crt = (os.path.join(state, n) for n in ("server.key", "server.csr", "server.crt"))
    ext = os.path.join(state, "server.ext")
    if not os.path.exists(ca_crt):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-sha256", "-days", "3650",
                        # a name of its own per data dir: Mono keeps one trusted CA per name, so two data dirs' CAs
                        # (the tests', start.sh's) of one name were never trusted side by side
                        "-keyout", ca_key, "-out", ca_crt,
                        "-subj", "/CN=Local stand-in test CA %08x" % zlib.crc32(os.path.abspath(state).encode()),
                        "-addext", "basicConstraints=critical,CA:TRUE",
                        "-addext", "keyUsage=critical,keyCertSign,cRLSign"], check=True, capture_output=True)
    if not os.path.exists(crt) or os.path.getmtime(crt) < os.path.getmtime(ca_crt):
        # DNS:127.0.0.1 too: Mono's btls matches an address typed in a URL only against DNS names
        names = ",".join("DNS:" + h for h in TLS_HOSTS + ["localhost"]) + ",IP:127.0.0.1,DNS:127.0.0.1"
        with open(ext, "w") as f:
            f.write("basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\n"
                    "extendedKeyUsage=serverAuth\nsubjectAltName=" + names + "\n")
        subprocess.run(["openssl", "req", "-newkey", "rsa:2048", "-nodes", "-sha256", "-keyout", key,
                        "-out", csr, "-subj", "/CN=" + TLS_HOSTS[0]], check=True, capture_output=True)
        subprocess.run(["openssl", "x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key,
                        "-CAcreateserial", "-days", "825", "-sha256", "-extfile", ext, "-out", crt],
                       check=True, capture_output=True)
    return crt, key


def safe_name(name):
    """One plain file name: no folders, no leading dots."""
    name = os.path.basename(name.replace("\\", "/")).lstrip(".")
    return "".join(c if c.isalnum() or c in "-_.@+=" else "_" for c in name)


def under(root, rel):
    """The path rel inside root, or None when it would leave root."""
    path = os.path.realpath(os.path.join(root, rel))
    return path if path.startswith(os.path.realpath(root) + os.sep) else None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers Expect: 100-continue, which .NET sends with POST
    server_version = "standin/1"
    note = ""

    def send(self, code, body=b"", ctype="text/plain; charset=utf-8", headers=()):
        self.send_response(code)
        for k, v in headers:  # a UTF-8 value goes out as its bytes (send_header writes Latin-1)
            self.send_header(k, v.encode("utf-8").decode("latin-1"))
        if code != 204:
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if code != 204:
            self.wfile.write(body)

    def host(self):
        host = (self.headers.get("Host") or "").lower()
        return host[1:].split("]")[0] if host.startswith("[") else host.split(":")[0]

    def do_GET(self):
        path, host = unquote(urlsplit(self.path).path), self.host()
        data = self.server.data
        if host == "www.gstatic.com":
            return self.send(204) if path == "/generate_204" else self.send(404, b"not found\n")
        if host == "api.ipify.org":
            return self.send(200, self.client_address[0].encode())
        if host == "ya.ru":
            return self.send(200, YA_PAGE.encode(), "text/html; charset=utf-8")
        if path.startswith("/sub/"):
            name = path[len("/sub/"):]
            file = under(os.path.join(data, "sub"), name) if "/" not in name else None
            if not file or name.endswith(".headers") or not os.path.isfile(file):
                return self.send(404, b"no such subscription\n")
            headers, ctype = [], "text/plain; charset=utf-8"
            if os.path.isfile(file + ".headers"):
                with open(file + ".headers", encoding="utf-8") as f:
                    for line in f:
                        k, sep, v = line.strip().partition(":")
                        if not sep or k.startswith("#"):
                            continue
                        if k.strip().lower() == "content-type":
                            ctype = v.strip()
                        else:
                            headers.append((k.strip(), v.strip()))
            with open(file, "rb") as f:
                return self.send(200, f.read(), ctype, headers)
        if path.startswith("/update/"):
            file = under(os.path.join(data, "update"), path[len("/update/"):])
            if not file or not os.path.isfile(file):
                return self.send(404, b"no such file\n")
            with open(file, "rb") as f:
                body = f.read()
            ctype = "application/json" if file.endswith(".json") else "application/octet-stream"
            return self.send(200, body, ctype)
        self.send(404, b"not found\n")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.host() in TLS_HOSTS or unquote(urlsplit(self.path).path) != "/report":
            return self.send(404, b"not found\n")
        stored = self.store(self.headers.get("X-Kind", ""), self.headers.get("X-Name", ""), body)
        self.note = " stored " + stored
        self.send(200, ("ok " + stored + "\n").encode())

    def store(self, kind, name, body):
        folder = os.path.join(self.server.data, "reports")
        name = safe_name(kind) + "_" + safe_name(name)
        with _lock:
            base, ext, n = *os.path.splitext(name), 1
            while os.path.exists(os.path.join(folder, name)):
                n += 1
                name = "%s-%d%s" % (base, n, ext)
            with open(os.path.join(folder, name + ".part"), "wb") as f:
                f.write(body)
            os.replace(os.path.join(folder, name + ".part"), os.path.join(folder, name))
        return name

    def log_request(self, code="-", size="-"):
        print("%s %s %s %s %s%s -> %s%s" % (time.strftime("%H:%M:%S"), self.server.scheme, self.client_address[0],
              self.command, self.headers.get("Host", "-"), self.path, code, self.note), flush=True)
        self.note = ""

    def log_message(self, fmt, *args):
        print("%s %s %s %s" % (time.strftime("%H:%M:%S"), self.server.scheme, self.client_address[0], fmt % args),
              flush=True)


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, addr, scheme, args, tls=None):
        super().__init__(addr, Handler)
        self.scheme, self.data, self.tls = scheme, args.data, tls

    def finish_request(self, request, client_address):
        if self.tls:  # the handshake runs in the request's own thread, so one slow client blocks no one
            request = self.tls.wrap_socket(request, server_side=True)
        super().finish_request(request, client_address)

    def handle_error(self, request, client_address):
        print("%s %s %s error: %s" % (time.strftime("%H:%M:%S"), self.scheme, client_address[0],
                                      sys.exc_info()[1]), flush=True)


def ports(text):
    for part in filter(None, text.split(",")):
        low, _, high = part.partition("-")
        yield from range(int(low), int(high or low) + 1)


def hold(bind, port):
    """Accepts connections on the port and keeps them open until the peer closes them."""
    listener = socket.create_server((bind, port))
    while True:
        conn, _ = listener.accept()
        threading.Thread(target=lambda c: (c.recv(1 << 16) and None, c.close()), args=(conn,), daemon=True).start()


def main():
    root = os.geteuid() == 0
    ap = argparse.ArgumentParser(description="Stand-in for the report, subscription, update and internet servers.")
    ap.add_argument("--data", required=True, help="folder holding sub/, update/, reports/, state/")
    ap.add_argument("--http-port", type=int, default=8080)
    ap.add_argument("--https-port", type=int, default=443 if root else 8443)
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--servers", default="", help="TCP ports that answer as the entries' servers, e.g. 10443-10447")
    ap.add_argument("--init", action="store_true", help="make the folders and certificates, then exit")
    args = ap.parse_args()
    args.data = os.path.abspath(args.data)
    for sub in ("sub", "update", "reports", "state"):
        os.makedirs(os.path.join(args.data, sub), exist_ok=True)
    crt, key = make_certs(os.path.join(args.data, "state"))
    if args.init:
        print(os.path.join(args.data, "state", "ca.crt"))
        return
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(crt, key)
    servers = [Server((args.bind, args.http_port), "http", args),
               Server((args.bind, args.https_port), "https", args, tls)]
    for s in servers:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    for port in ports(args.servers):
        threading.Thread(target=hold, args=(args.bind, port), daemon=True).start()
    print("stand-in: http://%s:%d  https://%s:%d  data %s" % (args.bind, args.http_port, args.bind,
          args.https_port, args.data), flush=True)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
