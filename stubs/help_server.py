#!/usr/bin/env python3
"""Stand-in for the help server (AppConfig.HelpServerUrl), written from the program's own calls:
ProCodes (/api/pro/status, /api/pro/release), AccountApi (/api/account/login|verify|license|logout),
WinRules (GET /api/rules?platform=windows), PcStats (/api/stats), RemoteShare (/api/share/upload).
The licence and sign-in service is not rebuilt: it knows no codes and no plans, so every code is
refused and no account is ever active. The sign-in code a real server would e-mail is written to
DATA/outbox instead. Stats and share uploads are stored as received under DATA/stats and
DATA/uploads. https only (the program refuses plain http here): --cert/--key.
"""
import argparse, email, email.policy, json, os, re, secrets, ssl, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

CODE_LIFE = 600            # the sign-in screen says the code works for 10 minutes
lock = threading.Lock()
codes = {}                 # email -> (six digits, time sent)
tokens = set()             # sessions opened by verify, closed by logout


def stamp():
    return time.strftime("%Y%m%d-%H%M%S") + "-" + secrets.token_hex(3)


def safe(name):
    return re.sub(r"[^A-Za-z0-9._ -]", "_", name or "")[:120] or "part"


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))


    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/api/rules":
            return self.answer(404, {"error": "not found"})
        if parse_qs(url.query).get("platform") != ["windows"]:
            return self.answer(404, {"error": "no rules for that platform"})
        with open(self.server.rules, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        path = urlsplit(self.path).path
        raw = self.body()
        if path == "/api/share/upload":
            return self.upload(raw)
        try:
            req = json.loads(raw or b"null")
        except ValueError:
            req = None
        if not isinstance(req, dict):
            return self.answer(400, {"error": "expected a JSON object"})
        if path in ("/api/pro/status", "/api/pro/release"):
            if not req.get("code") or not req.get("deviceId"):
                return self.answer(400, {"error": "code and deviceId are required"})
            # No plans are held here, so no code is known: ProCodes reads 404 as an unknown code
            # (and a release of an unknown code as already released).
            return self.answer(404, {"error": "unknown code"})
        if path == "/api/account/login":
            return self.login(str(req.get("email") or "").strip())
        if path == "/api/account/verify":
            return self.verify(str(req.get("email") or "").strip().lower(), str(req.get("code") or ""))
        if path == "/api/account/license":
            with lock:
                known = req.get("token") in tokens
            if not known:
                return self.answer(401, {"error": "not signed in"})
            return self.answer(200, {"pro": False, "state": "none"})
        if path == "/api/account/logout":
            with lock:
                tokens.discard(req.get("token"))
            return self.answer(200, {})
        if path == "/api/stats":
            return self.store("stats", stamp() + ".json", raw)
        return self.answer(404, {"error": "not found"})

    def login(self, addr):
        if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", addr):
            return self.answer(400, {"error": "That doesn't look like an email address."})
        code = "%06d" % secrets.randbelow(1000000)
        with lock:
            codes[addr.lower()] = (code, time.time())
        mail = f"To: {addr}\nSubject: Your sign-in code\n\nYour sign-in code is {code}. It works for 10 minutes.\n"
        return self.store("outbox", f"signin-{stamp()}.txt", mail.encode(), {})

    def verify(self, addr, code):
        with lock:
            sent = codes.get(addr)
            ok = sent is not None and sent[0] == code and time.time() - sent[1] < CODE_LIFE
            if ok:
                del codes[addr]
                token = secrets.token_urlsafe(32)
                tokens.add(token)
        if not ok:
            return self.answer(401, {"error": "That code didn't work."})
        return self.answer(200, {"token": token})

    def upload(self, raw):
        ctype = self.headers.get("Content-Type", "")
        if not ctype.startswith("multipart/form-data"):
            return self.answer(400, {"error": "expected multipart/form-data"})
        msg = email.message_from_bytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + raw,
                                       policy=email.policy.HTTP)
        folder = os.path.join(self.server.data, "uploads", stamp())
        os.makedirs(folder)
        fields = {}
        for i, part in enumerate(msg.iter_parts()):
            name = part.get_param("name", header="content-disposition") or ""
            data = part.get_payload(decode=True) or b""
            if part.get_filename():
                with open(os.path.join(folder, f"{i:02d}-{name}-{safe(part.get_filename())}"), "wb") as f:
                    f.write(data)
            else:
                fields[name] = data.decode("utf-8", "replace")
        with open(os.path.join(folder, "fields.json"), "w") as f:
            json.dump(fields, f, indent=1)
        return self.answer(200, {"ok": True})

    def store(self, sub, name, data, reply=None):
        folder = os.path.join(self.server.data, sub)
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, name), "wb") as f:
            f.write(data)
        return self.answer(200, reply if reply is not None else {"ok": True})


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8443)
    ap.add_argument("--data", default="/tmp/scp-stubs/help")
    ap.add_argument("--rules", default=os.path.join(here, "help-data", "win-rules.json"))
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    a = ap.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.data, srv.rules = a.data, a.rules
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(a.cert, a.key)
    # The handshake runs on the first read, in the request's own thread.
    srv.socket = tls.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    srv.serve_forever()


if __name__ == "__main__":
    main()
