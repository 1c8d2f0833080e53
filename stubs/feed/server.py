#!/usr/bin/env python3
"""Stand-in for the update host joincalletor.example: serves the files of a folder over HTTPS on
127.0.0.1 (setup.sh maps the name there and makes Mono trust the certificate).

Usage: server.py FOLDER [PORT]   (PORT defaults to 443)

GET /NAME sends FOLDER/NAME and honours "Range: bytes=N-" (206 with Content-Range, 416 when N is
past the end). Two path prefixes act out a poor connection:
  /drop/NAME     the first request for NAME sends half the body, then closes the connection;
  /norange/NAME  Range is ignored and the whole file is sent with 200.
Each request is logged to standard error."""
import http.server, os, ssl, sys

folder = sys.argv[1]
dropped = set()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0].lstrip("/")
        mode, _, name = path.partition("/") if path.startswith(("drop/", "norange/")) else ("", "", path)
        file = os.path.join(folder, name)
        if not os.path.isfile(file):
            return self.send_error(404)
        data = open(file, "rb").read()
        start = self.headers.get("Range", "bytes=0-")[6:].split("-")[0]
        start = int(start) if mode != "norange" and start else 0
        if start >= len(data) and start > 0:
            self.send_response(416)
            self.send_header("Content-Range", "bytes */%d" % len(data))
            self.send_header("Content-Length", "0")
            return self.end_headers()
        self.send_response(206 if start else 200)
        if start:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        body = data[start:]
        if mode == "drop" and name not in dropped:
            dropped.add(name)
            body = body[: len(body) // 2]
            self.close_connection = True
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 443), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain("/usr/local/share/calletor-feed/cert.pem", "/usr/local/share/calletor-feed/key.pem")
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
