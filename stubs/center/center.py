#!/usr/bin/env python3
"""Stand-in for the program's three centers: the profile center (https://profiles.example:5443),
the heartbeat center (https://heartbeat.example:5443) and the update center
(https://updates.example:5443). One HTTPS server on 127.0.0.1:5443 (stubs/setup.sh points the
three names here and trusts its certificate). The routes live in the modules beside this file:
each defines register(route, data) and calls route(method, path, handler); a handler takes the
Request and returns (status, body) where body is a dict/list (sent as JSON) or bytes, or
(status, body, content_type). Errors answer {"error": "..."} with a status, as NasClient.Call
reads them. Data folder: stubs/center/data, or CENTER_DATA."""
import glob, importlib.util, json, os, ssl, sys, traceback, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.environ.get("CENTER_DATA", os.path.join(HERE, "data"))
TLS = os.environ.get("CENTER_TLS", "/var/lib/lannedor-stubs")
ROUTES = {}


def route(method, path, handler):
    ROUTES[(method, path)] = handler


class Request:
    def __init__(self, handler, body):
        url = urllib.parse.urlsplit(handler.path)
        self.method, self.path, self.headers, self.body = handler.command, url.path, handler.headers, body
        self.query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        self.host = (handler.headers.get("Host") or "").split(":")[0]
        self.client = handler.client_address[0]

    def json(self):
        return json.loads(self.body.decode("utf-8-sig") or "null")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        n = int(self.headers.get("Content-Length") or 0)
        req = Request(self, self.rfile.read(n) if n else b"")
        handler = ROUTES.get((self.command, req.path))
        try:
            result = handler(req) if handler else (404, {"error": "없는 경로: " + req.path})
        except Exception as e:
            traceback.print_exc()
            result = (500, {"error": str(e)})
        status, body = result[0], result[1]
        ctype = result[2] if len(result) > 2 else "application/octet-stream"
        if not isinstance(body, (bytes, bytearray)):
            body, ctype = json.dumps(body, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = answer

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.client_address[0], fmt % args))


def main():
    os.makedirs(DATA, exist_ok=True)
    for path in sorted(glob.glob(os.path.join(HERE, "*.py"))):
        if os.path.basename(path) == "center.py":
            continue
        spec = importlib.util.spec_from_file_location(os.path.basename(path)[:-3], path)
        module = importlib.util.module_from_spec(spec)
        spec.loader.exec_module(module)
        if hasattr(module, "register"):
            module.register(route, DATA)
    server = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("CENTER_PORT", "5443"))), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(TLS, "server.crt"), os.path.join(TLS, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
