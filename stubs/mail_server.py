#!/usr/bin/env python3
"""Stand-in for the report and alert-mail endpoint (AppConfig.ReportUrl, with ReportToken),
written from Reporter.Post: a multipart POST with the fields business, who, to, cc, kind,
subject, info, any extra fields (restart) and a screenshot, and the X-ScamCheckPro-Token header.
It does the mail server's part into DATA/outbox: one .eml file per message (To, Cc, Subject,
body, the screenshot attached), and answers the JSON that AlertEmails reads:
{"sent": [...], "stopped": [...], "asked": [...]}. An address that asked to stop (DATA/stopped.txt,
one a line; each mail's stop link adds to it) gets nothing; with restart=1 it is sent a
question with a link that lets it back in, and is listed as asked. Plain http on loopback.
"""
import argparse, email, email.policy, json, os, secrets, threading, time
from email.message import EmailMessage
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def stopped_path(self):
        return os.path.join(self.server.data, "stopped.txt")

    def stopped(self):
        try:
            with open(self.stopped_path()) as f:
                return {line.strip().lower() for line in f if line.strip()}
        except FileNotFoundError:
            return set()

    def do_GET(self):
        # The links in each mail: /stop?a=ADDRESS asks for no more mail, /start?a=ADDRESS lets it back in.
        url = urlsplit(self.path)
        addr = (parse_qs(url.query).get("a") or [""])[0].strip().lower()
        if url.path not in ("/stop", "/start") or not addr:
            return self.answer(404, {"error": "not found"})
        with lock:
            now = self.stopped()
            now = now | {addr} if url.path == "/stop" else now - {addr}
            with open(self.stopped_path(), "w") as f:
                f.write("".join(a + "\n" for a in sorted(now)))
        return self.answer(200, {"stopped" if url.path == "/stop" else "started": addr})

    def do_POST(self):
        if self.headers.get("X-ScamCheckPro-Token", "") != self.server.token:
            return self.answer(401, {"error": "bad or missing token"})
        ctype = self.headers.get("Content-Type", "")
        if not ctype.startswith("multipart/form-data"):
            return self.answer(400, {"error": "expected multipart/form-data"})
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        form = email.message_from_bytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + data,
                                        policy=email.policy.HTTP)
        fields, shot = {}, None
        for part in form.iter_parts():
            name = part.get_param("name", header="content-disposition") or ""
            payload = part.get_payload(decode=True) or b""
            if name == "screenshot":
                shot = payload
            else:
                fields[name] = payload.decode("utf-8", "replace")
        to = [a.strip() for a in (fields.get("to", "") + "," + fields.get("cc", "")).split(",") if a.strip()]
        if not to:
            return self.answer(400, {"error": "no recipient"})
        sent, stopped, asked = [], [], []
        with lock:
            gone = self.stopped()
        for a in to:
            if a.lower() not in gone:
                sent.append(a)
            elif fields.get("restart") == "1":
                asked.append(a)
                self.mail([a], fields, "Do you want these emails again?",
                          f"{fields.get('who', '')} added this address again. To get their alerts, open:\n"
                          f"{self.link('start', a)}\n", None)
            else:
                stopped.append(a)
        if sent:
            self.mail(sent, fields, fields.get("subject", ""), fields.get("info", ""), shot)
        return self.answer(200, {"sent": sent, "stopped": stopped, "asked": asked})

    def link(self, op, addr):
        return f"http://{self.headers.get('Host', 'localhost')}/{op}?a={addr}"

    def mail(self, rcpt, fields, subject, body, shot):
        m = EmailMessage()
        m["From"] = fields.get("business", "")
        m["To"] = rcpt[0]
        if rcpt[1:]:
            m["Cc"] = ", ".join(rcpt[1:])
        m["Subject"] = subject
        m["X-Kind"] = fields.get("kind", "")
        m["X-Who"] = fields.get("who", "")
        m.set_content(body + "\n--\nTo stop these emails:\n" + "".join(self.link("stop", a) + "\n" for a in rcpt))
        if shot:
            m.add_attachment(shot, maintype="image", subtype="jpeg", filename="screenshot.jpg")
        folder = os.path.join(self.server.data, "outbox")
        os.makedirs(folder, exist_ok=True)
        name = time.strftime("%Y%m%d-%H%M%S-") + secrets.token_hex(3) + ".eml"
        with open(os.path.join(folder, name), "wb") as f:
            f.write(m.as_bytes())


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8081)
    ap.add_argument("--data", default="/tmp/scp-stubs/mail")
    ap.add_argument("--token", required=True, help="the ReportToken the program must send")
    a = ap.parse_args()
    os.makedirs(a.data, exist_ok=True)
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.data, srv.token = a.data, a.token
    srv.serve_forever()


if __name__ == "__main__":
    main()
