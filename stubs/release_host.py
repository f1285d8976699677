#!/usr/bin/env python3
"""Stand-in for the Live Interativa release server, release-host.example.

An HTTP proxy on 127.0.0.1 that answers CONNECT to release-host.example:443 itself,
over TLS with a certificate from a throwaway CA that Mono is made to trust in DIR/config.
It publishes the release (--version) and the installer (--exe FILE, read at each request).
"""
import argparse, hashlib, http.server, json, os, ssl, subprocess

HOST = "release-host.example"
args = argparse.ArgumentParser()
args.add_argument("--state", required=True)
args.add_argument("--port", type=int, default=3128)
args.add_argument("--version", default="6.0.4")
args.add_argument("--exe")
args = args.parse_args()
state = os.path.abspath(args.state)
config = os.path.join(state, "config")
os.makedirs(config, exist_ok=True)
ca, key, cert, host_key = (os.path.join(state, n) for n in ("ca.pem", "ca.key", "host.pem", "host.key"))
openssl = ["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2"]
subprocess.run(openssl + ["-keyout", key, "-out", ca, "-subj", "/CN=Release Host Stand-in CA"], check=True, capture_output=True)
subprocess.run(openssl + ["-CA", ca, "-CAkey", key, "-keyout", host_key, "-out", cert, "-subj", "/CN=" + HOST,
                          "-addext", "subjectAltName=DNS:" + HOST, "-addext", "basicConstraints=CA:FALSE"], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", ca], check=True, capture_output=True, env=dict(os.environ, XDG_CONFIG_HOME=config))
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, host_key)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel = False

    def log_message(self, *a):
        pass

    def send(self, code, body=b""):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        print("CONNECT " + self.path, flush=True)
        if self.tunnel or self.path != HOST + ":443":
            self.close_connection = True
            return self.send(403)
        self.send_response(200)
        self.end_headers()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb", buffering=0)
        self.tunnel, self.close_connection = True, False

    def do_GET(self):
        print("GET " + self.path, flush=True)
        if not self.tunnel:
            self.close_connection = True
            return self.send(403)
        data = open(args.exe, "rb").read() if args.exe else b""
        if self.path == "/api.php?action=release":
            package = {"url": "https://%s/download.php" % HOST, "bytes": len(data), "sha256": hashlib.sha256(data).hexdigest()}
            release = {"version": args.version, "packages": {"exe": package} if args.exe else {}}
            self.send(200, json.dumps({"release": release}).encode())
        elif self.path.startswith("/download.php?") and args.exe:
            self.send(200, data)
        else:
            self.send(404)


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print("ready: http_proxy=http://127.0.0.1:%d XDG_CONFIG_HOME=%s" % (server.server_address[1], config), flush=True)
server.serve_forever()
