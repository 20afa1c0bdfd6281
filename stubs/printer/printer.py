#!/usr/bin/env python3
"""Stand-in for the network printers the program talks to. Each device of printers.json (or
PRINTERS_JSON) listens on its own loopback address (127.0.0.2, 127.0.0.3 ...): raw printing on TCP
9100 (jobs are kept in JOBS_DIR), HTTP on port 80 with /DevMgmt/ProductConfigDyn.xml giving its
model, and whatever the modules beside this file add: each defines start(device, web) and may add
HTTP handlers with web.add(prefix, handler, tls=False), start its own sockets, and add control
commands with control(name, handler). Control: POST http://127.0.0.1:5398/<name>?ip=<device ip>
(e.g. a scan trigger), answered with the handler's JSON."""
import glob, importlib.util, json, os, socket, ssl, sys, threading, traceback, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CONFIG = os.environ.get("PRINTERS_JSON", os.path.join(HERE, "printers.json"))
JOBS = os.environ.get("JOBS_DIR", "/tmp/lannedor-stubs/jobs")
TLS = os.environ.get("CENTER_TLS", "/var/lib/lannedor-stubs")
CONTROLS = {}
DEVICES = {}


def control(name, handler):
    CONTROLS[name] = handler


class Web:
    """Path-prefix handlers of one device's HTTP (80) and HTTPS (443) servers. A handler takes
    (device, request) where request has method, path, query, headers, body, client and returns
    (status, body bytes, content_type[, headers dict])."""
    def __init__(self):
        self.plain, self.tls = [], []

    def add(self, prefix, handler, tls=False):
        (self.tls if tls else self.plain).append((prefix, handler))


def serve_http(device, handlers, port, secure):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def answer(self):
            url = urllib.parse.urlsplit(self.path)
            n = int(self.headers.get("Content-Length") or 0)
            self.body = self.rfile.read(n) if n else b""
            self.query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
            self.client = self.client_address[0]
            self.method, self.url_path = self.command, url.path
            for prefix, handler in handlers:
                if url.path.startswith(prefix):
                    try:
                        result = handler(device, self)
                    except Exception as e:
                        traceback.print_exc()
                        result = (500, str(e).encode(), "text/plain")
                    break
            else:
                result = (404, b"not found", "text/plain")
            status, body, ctype = result[0], result[1], result[2]
            self.send_response(status)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
            for k, v in (result[3] if len(result) > 3 else {}).items():
                self.send_header(k, v)
            self.end_headers()
            self.wfile.write(body)

        do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = answer

        def log_message(self, fmt, *args):
            sys.stderr.write("%s:%d %s\n" % (device["ip"], port, fmt % args))

    server = ThreadingHTTPServer((device["ip"], port), Handler)
    if secure:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(TLS, "server.crt"), os.path.join(TLS, "server.key"))
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


def serve_raw(device):
    """TCP 9100: each connection's bytes are one print job, kept as a file."""
    listener = socket.socket()
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind((device["ip"], 9100))
    listener.listen(8)

    def accept():
        while True:
            conn, _ = listener.accept()
            data = b""
            with conn:
                while True:
                    chunk = conn.recv(65536)
                    if not chunk:
                        break
                    data += chunk
            if data:
                os.makedirs(JOBS, exist_ok=True)
                device["jobs"] = device.get("jobs", 0) + 1
                with open(os.path.join(JOBS, "%s-%d.prn" % (device["ip"], device["jobs"])), "wb") as f:
                    f.write(data)
    threading.Thread(target=accept, daemon=True).start()


def product_config(device, request):
    xml = ('<?xml version="1.0" encoding="UTF-8"?><prdcfgdyn:ProductConfigDyn xmlns:prdcfgdyn="http://www.hp.com/schemas/imaging/con/ledm/productconfigdyn/2009/03/16" '
           'xmlns:dd="http://www.hp.com/schemas/imaging/con/dictionaries/1.0/"><prdcfgdyn:ProductInformation><dd:MakeAndModel>%s</dd:MakeAndModel>'
           '</prdcfgdyn:ProductInformation></prdcfgdyn:ProductConfigDyn>' % device["model"])
    return 200, xml.encode("utf-8"), "text/xml"


def serve_control():
    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            url = urllib.parse.urlsplit(self.path)
            query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
            handler = CONTROLS.get(url.path.strip("/"))
            device = DEVICES.get(query.get("ip", ""))
            try:
                status, result = (200, handler(device, query)) if handler and device else (404, {"error": "no such command or device"})
            except Exception as e:
                traceback.print_exc()
                status, result = 500, {"error": str(e)}
            body = json.dumps(result, ensure_ascii=False).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
    ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("PRINTER_CONTROL_PORT", "5398"))), Handler).serve_forever()


def main():
    with open(CONFIG, encoding="utf-8") as f:
        devices = json.load(f)
    modules = []
    for path in sorted(glob.glob(os.path.join(HERE, "*.py"))):
        if os.path.basename(path) == "printer.py":
            continue
        spec = importlib.util.spec_from_file_location(os.path.basename(path)[:-3], path)
        module = importlib.util.module_from_spec(spec)
        spec.loader.exec_module(module)
        if hasattr(module, "register"):
            module.register(control)
        modules.append(module)
    for device in devices:
        DEVICES[device["ip"]] = device
        web = Web()
        web.add("/DevMgmt/ProductConfigDyn.xml", product_config)
        for module in modules:
            if hasattr(module, "start"):
                module.start(device, web)
        serve_http(device, web.plain, 80, False)
        if web.tls:
            serve_http(device, web.tls, 443, True)
        serve_raw(device)
    serve_control()


if __name__ == "__main__":
    main()
