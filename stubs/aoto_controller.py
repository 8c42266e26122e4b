#!/usr/bin/env python3
"""Stand-in for an Aoto ATLVC LED controller, as driven by AotoDeviceClient
(004_LedPlayerInfrastructure/.../Devices/AotoDeviceClient.cs).

It answers the two transports the client uses and keeps the brightness it is given:
  HTTP  GET /ng_ctrl_sys/aoto/webservice/<Function>?par=val  ->  {"result": 1, ...}
  TCP   CTRLCMD:<Function>?par=val   (bare ASCII)          ->  result=1
Functions: setScreenBright (nBright = nits, 0..max) and getScreenBright. Anything else, or a bad
parameter, is answered with result=0 (a rejection). GET / is a short status page.

  python3 stubs/aoto_controller.py [--host 127.0.0.1] [--http-port 8080] [--tcp-port 12345] [--max-nits 10000]

The client always uses TCP port 12345; the HTTP port is the one set for the controller on /devices.
"""
import argparse, json, socketserver, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

WEB_PATH = "/ng_ctrl_sys/aoto/webservice/"
state = {"nBright": None}
lock = threading.Lock()
args = None


def call(fn, params):
    """Runs one controller function; returns the reply fields (result 1 = done)."""
    with lock:
        if fn == "setScreenBright":
            try:
                nits = int(params.get("nBright", [""])[0])
            except ValueError:
                return {"result": 0, "error": "nBright is not a number"}
            if not 0 <= nits <= args.max_nits:
                return {"result": 0, "error": f"nBright out of range 0..{args.max_nits}"}
            state["nBright"] = nits
            print(f"setScreenBright nBright={nits}", flush=True)
            return {"result": 1, "nBright": nits}
        if fn == "getScreenBright":
            return {"result": 1, "nBright": state["nBright"]}
        return {"result": 0, "error": f"unknown function {fn}"}


class Http(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.startswith(WEB_PATH):
            body = json.dumps(call(url.path[len(WEB_PATH):], parse_qs(url.query)))
            ctype = "application/json"
        elif url.path == "/":
            body = f"<html><body>Aoto ATLVC stand-in; brightness: {state['nBright']} nits</body></html>"
            ctype = "text/html"
        else:
            self.send_error(404)
            return
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


class Tcp(socketserver.BaseRequestHandler):
    def handle(self):
        # The request has no terminator: read until the peer pauses (or closes).
        self.request.settimeout(0.5)
        data = b""
        try:
            while chunk := self.request.recv(1024):
                data += chunk
                self.request.settimeout(0.1)
        except TimeoutError:
            pass
        text = data.decode("ascii", "replace").strip()
        if not text:
            return  # a reachability probe: connect and close
        if not text.startswith("CTRLCMD:"):
            self.request.sendall(b"result=0\r\n")
            return
        fn, _, query = text[len("CTRLCMD:"):].partition("?")
        reply = call(fn, parse_qs(query))
        self.request.sendall("".join(f"{k}={v}\r\n" for k, v in reply.items()).encode())


def main():
    global args
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--http-port", type=int, default=8080)
    p.add_argument("--tcp-port", type=int, default=12345)
    p.add_argument("--max-nits", type=int, default=10000)
    args = p.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    tcp = socketserver.ThreadingTCPServer((args.host, args.tcp_port), Tcp)
    threading.Thread(target=tcp.serve_forever, daemon=True).start()
    print(f"Aoto stand-in: HTTP http://{args.host}:{args.http_port}  TCP {args.host}:{args.tcp_port}", flush=True)
    ThreadingHTTPServer((args.host, args.http_port), Http).serve_forever()


if __name__ == "__main__":
    main()
