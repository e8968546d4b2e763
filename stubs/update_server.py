#!/usr/bin/env python3
"""Stand-in for the update server (AppConfig.UpdateBaseUrl): a static https file server over one
folder, which is all UpdateService and LicenseService fetch from it (manifest.json and its .sig,
manifest-beta.json, config.json, scam-rules.json, the package zip). A missing file is a 404.
"""
import argparse, functools, ssl
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=8444)
ap.add_argument("--dir", default="/tmp/scp-stubs/update")
ap.add_argument("--cert", required=True)
ap.add_argument("--key", required=True)
a = ap.parse_args()
srv = ThreadingHTTPServer(("127.0.0.1", a.port), functools.partial(SimpleHTTPRequestHandler, directory=a.dir))
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(a.cert, a.key)
srv.socket = tls.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
srv.serve_forever()
