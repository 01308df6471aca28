#!/usr/bin/env python3
"""Stand-in for the provider, publisher and support servers (not the real services).

One small HTTPS server on loopback:
  GET  /generate_204       204, the health endpoint
  GET  /ip                 the caller's address as text, the IP echo
  GET  /portal             302 to /login, a captive portal as a probe sees it
  POST /api/enroll         {"code"} -> {"accessToken", "deviceId"}; the code is the file enroll-code
  GET  /api/access         Bearer token -> {"deviceId", "subscriptionUrl"} from the file device-subscription
  POST /api/reports        Bearer token, a report -> {"reference"}
  POST /reports            an automatic report -> 202; kept in reports/
  GET  /<file>             a file of the root; FILE.headers.json beside it may give
                           {"status": 429, "headers": {...}}
Usage: server.py ROOT CERT KEY PORT
"""
import http.server, json, os, ssl, sys, threading, uuid

ROOT, CERT, KEY, PORT = sys.argv[1], sys.argv[2], sys.argv[3], int(sys.argv[4])
TOKENS = {}  # access token -> device id


def read(name, default=None):
    path = os.path.join(ROOT, name)
    return open(path, encoding="utf-8").read().strip() if os.path.isfile(path) else default


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body=b"", headers=None, kind="text/plain; charset=utf-8"):
        self.send_response(status)
        for key, value in (headers or {}).items():
            self.send_header(key, str(value))
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def json(self, status, value):
        self.reply(status, json.dumps(value).encode(), kind="application/json")

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def device(self):
        auth = self.headers.get("Authorization", "")
        return TOKENS.get(auth[7:]) if auth.startswith("Bearer ") else None

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/generate_204":
            return self.reply(204)
        if path == "/ip":
            return self.reply(200, self.client_address[0].encode())
        if path == "/portal":
            return self.reply(302, headers={"Location": f"https://{self.headers.get('Host')}/login"})
        if path == "/api/access":
            device = self.device()
            if device is None:
                return self.json(401, {"error": "unauthorized"})
            return self.json(200, {"deviceId": device, "subscriptionUrl": read("device-subscription", "")})
        name = os.path.normpath(path.lstrip("/"))
        file = os.path.join(ROOT, name)
        if name.startswith("..") or not os.path.isfile(file):
            return self.reply(404, b"not found")
        meta = {}
        if os.path.isfile(file + ".headers.json"):
            meta = json.load(open(file + ".headers.json", encoding="utf-8"))
        status = meta.get("status", 200)
        body = open(file, "rb").read() if status == 200 else b""
        self.reply(status, body, meta.get("headers"), meta.get("type", "application/octet-stream"))

    def do_POST(self):
        path = self.path.split("?")[0]
        data = self.body()
        if path == "/api/enroll":
            try:
                code = json.loads(data).get("code")
            except ValueError:
                code = None
            if not code or code != read("enroll-code"):
                return self.json(403, {"error": "invalid code"})
            token, device = uuid.uuid4().hex, uuid.uuid4().hex
            TOKENS[token] = device
            return self.json(200, {"accessToken": token, "deviceId": device})
        if path == "/api/reports":
            if self.device() is None:
                return self.json(401, {"error": "unauthorized"})
            reference = uuid.uuid4().hex
            self.keep(reference, data)
            return self.json(200, {"reference": reference})
        if path == "/reports":
            self.keep(uuid.uuid4().hex, data)
            return self.reply(202)
        self.reply(404, b"not found")

    def keep(self, name, data):
        os.makedirs(os.path.join(ROOT, "reports"), exist_ok=True)
        with open(os.path.join(ROOT, "reports", name), "wb") as f:
            f.write(data)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
server.handle_error = lambda request, address: None  # a client hanging up early is no news here
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("ready", flush=True)
server.serve_forever()
