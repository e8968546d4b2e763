#!/usr/bin/env python3
"""Stand-in for the "Is this safe?" checker (AppConfig.CheckEndpointUrl), an AI service that can't
be had here, written from its callers. Plain http on loopback. Every call needs the
X-ScamCheckPro-Token header: the shop's token (--token, CheckEndpointToken) or a key this server
issued.

- POST CheckEndpointUrl (CheckService): JSON {kind, text, site, url, title, image}. The text, the
  words tesseract reads from the picture (a JPEG in base64, when tesseract is installed) and the
  site sentence are looked over for the usual scam signs; the answer is
  {"level": "safe"|"caution"|"danger", "headline": ..., "reasons": [...]}.
- POST CheckEndpointUrl/enroll (CheckerKey.Ensure): with the shop's token, issues this computer its
  own key, {"key": "ID.SECRET"}, kept in DATA/keys.txt.
- GET CheckEndpointUrl/area?lat=&lon=&miles= (ServiceArea.Refresh): {"known": true, "near": ...},
  near when lat/lon lie within the miles of this server's own service point (--lat, --lon).
"""
import argparse, base64, json, math, os, re, secrets, shutil, subprocess, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

lock = threading.Lock()

# (pattern, reason); each sign counts once.
SIGNS = [
    (r"gift ?cards?|google play card|itunes card|steam card", "It asks for gift cards. No real company or official takes payment in gift cards."),
    (r"wire transfer|bitcoin|crypto|western union|moneygram", "It asks for money by wire transfer or cryptocurrency, which can't be got back."),
    (r"\burgent|immediately|right away|within 24 hours|final notice|act now|today only", "It pushes you to act right away, so you don't stop to check."),
    (r"suspend|locked|will be closed|disabled|deactivat", "It threatens to close or lock an account."),
    (r"verify your (account|identity|payment)|confirm your (password|account|identity)|update your (payment|billing)", "It asks you to verify an account or your payment details."),
    (r"call (this number|us|now|immediately|the number)|1[-. ]?8(00|33|44|55|66|77|88)", "It tells you to call a phone number."),
    (r"remote access|anydesk|teamviewer|ultraviewer|screenconnect", "It asks for remote access to your computer."),
    (r"(computer|pc|device) (is|has been) (infected|hacked|compromised)|virus detected", "It claims your computer is infected."),
    (r"\byou('ve| have)? won\b|\bwinner\b|\bprize\b|lottery|inheritance", "It says you won a prize or an inheritance."),
]


def ocr(image_b64):
    """The words in the picture, read by tesseract; empty when it can't be read."""
    if not image_b64 or not shutil.which("tesseract"):
        return ""
    try:
        with tempfile.NamedTemporaryFile(suffix=".jpg") as f:
            f.write(base64.b64decode(image_b64))
            f.flush()
            out = subprocess.run(["tesseract", f.name, "stdout"], capture_output=True, timeout=60)
            return out.stdout.decode("utf-8", "replace")
    except Exception:
        return ""


def judge(req):
    text = " ".join(str(req.get(k, "")) for k in ("title", "url", "text")) + " " + ocr(req.get("image", ""))
    low = re.sub(r"\s+", " ", text.lower())
    reasons = [why for pat, why in SIGNS if re.search(pat, low)]
    site = str(req.get("site", ""))
    danger_site = "LISTED AS DANGEROUS" in site
    if danger_site:
        reasons.insert(0, "Security filters list this website as dangerous.")
    age = re.search(r"\(([\d.]+) years ago\)", site)
    if age and float(age.group(1)) < 1:
        reasons.append("The website was registered less than a year ago.")
    if danger_site or len(reasons) >= 2:
        return {"level": "danger", "headline": "This looks like a scam", "reasons": reasons}
    if reasons:
        return {"level": "caution", "headline": "Be careful with this", "reasons": reasons}
    return {"level": "safe", "headline": "No scam signs found",
            "reasons": ["The checker found none of the usual scam signs."]}


def miles_between(lat1, lon1, lat2, lon2):
    p1, p2 = math.radians(lat1), math.radians(lat2)
    dp, dl = p2 - p1, math.radians(lon2 - lon1)
    h = math.sin(dp / 2) ** 2 + math.cos(p1) * math.cos(p2) * math.sin(dl / 2) ** 2
    return 2 * 3958.8 * math.asin(math.sqrt(h))


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def keys_path(self):
        return os.path.join(self.server.data, "keys.txt")

    def keys(self):
        try:
            with open(self.keys_path()) as f:
                return {line.strip() for line in f if line.strip()}
        except FileNotFoundError:
            return set()

    def token(self):
        return self.headers.get("X-ScamCheckPro-Token", "").strip()

    def allowed(self):
        t = self.token()
        return t and (t == self.server.token or t in self.keys())

    def do_GET(self):
        url = urlsplit(self.path)
        if not url.path.endswith("/area"):
            return self.answer(404, {"error": "not found"})
        if not self.allowed():
            return self.answer(401, {"error": "bad or missing token"})
        q = parse_qs(url.query)
        try:
            lat, lon, miles = (float(q[k][0]) for k in ("lat", "lon", "miles"))
        except (KeyError, ValueError):
            return self.answer(400, {"error": "lat, lon and miles are needed"})
        d = miles_between(lat, lon, self.server.lat, self.server.lon)
        return self.answer(200, {"known": True, "near": d <= miles, "miles": round(d, 1)})

    def do_POST(self):
        path = urlsplit(self.path).path
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path.endswith("/enroll"):
            if self.token() != self.server.token:
                return self.answer(401, {"error": "bad or missing token"})
            key = secrets.token_hex(6) + "." + secrets.token_urlsafe(32)
            with lock, open(self.keys_path(), "a") as f:
                f.write(key + "\n")
            return self.answer(200, {"key": key})
        if not self.allowed():
            return self.answer(401, {"error": "bad or missing token"})
        try:
            req = json.loads(data or b"{}")
        except ValueError:
            return self.answer(400, {"error": "expected JSON"})
        return self.answer(200, judge(req if isinstance(req, dict) else {}))


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8082)
    ap.add_argument("--data", default="/tmp/scp-stubs/checker")
    ap.add_argument("--token", required=True, help="the CheckEndpointToken the program sends")
    ap.add_argument("--lat", type=float, default=0.0, help="this server's service point")
    ap.add_argument("--lon", type=float, default=0.0)
    a = ap.parse_args()
    os.makedirs(a.data, exist_ok=True)
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.data, srv.token, srv.lat, srv.lon = a.data, a.token, a.lat, a.lon
    srv.serve_forever()


if __name__ == "__main__":
    main()
