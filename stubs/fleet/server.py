#!/usr/bin/env python3
# Stand-in for Soltato's Fleet Manager at https://fleet.soltato.example, served on 127.0.0.1:443
# once `setup` beside this file has run: the maker links (start, poll, and make-node.html whose
# Approve button posts to /api/maker-link/approve), the node installer zip (placeholder boot
# files made at start) and any other .html page as a one-line page.
import hashlib, html, io, json, os, re, secrets, ssl, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ORIGIN = "https://fleet.soltato.example"
STATE = os.environ.get("RENRATO_FLEET_STATE", "/var/lib/renrato-fleet")
ALPHABET = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"
LIFETIME = 600
LINKS, LOCK = {}, threading.Lock()


def installer():
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("EFI/BOOT/BOOTX64.EFI", os.urandom(64 * 1024))
        z.writestr("boot/grub/grub.cfg", "menuentry 'Install Soltato node' {\n linux /casper/vmlinuz autoinstall\n initrd /casper/initrd\n}\n")
        z.writestr("casper/vmlinuz", os.urandom(256 * 1024))
        z.writestr("casper/initrd", os.urandom(256 * 1024))
    return data.getvalue()


INSTALLER = installer()


class Fleet(BaseHTTPRequestHandler):
    def send(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else (json.dumps(body) if kind == "application/json" else body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def page(self, status, text):
        self.send(status, "<!doctype html><meta charset=utf-8><title>Soltato</title>" + text, "text/html; charset=utf-8")

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/downloads/soltato-node-usb.zip":
            self.send(200, INSTALLER, "application/zip")
        elif url.path == "/make-node.html":
            link = html.escape(parse_qs(url.query).get("link", [""])[0])
            self.page(200, "<h1>Make a Soltato node</h1><p>RenraTo asks to link this account and make a node installer.</p>"
                           "<form method=post action=/api/maker-link/approve><input type=hidden name=link_id value=\"%s\">"
                           "<button>Approve</button></form>" % link)
        elif url.path.endswith(".html"):
            self.page(200, "<p>Soltato Fleet Manager: %s</p>" % html.escape(url.path))
        else:
            self.page(404, "<p>Not found</p>")

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        path = urlparse(self.path).path
        with LOCK:
            if path == "/api/maker-link/approve":
                link = LINKS.get(parse_qs(raw).get("link_id", [""])[0])
                if not link or time.time() - link["created"] > LIFETIME:
                    return self.page(410, "<p>This link has expired. Start again in RenraTo.</p>")
                link["approved"] = link["approved"] or {
                    "code": "-".join("".join(secrets.choice(ALPHABET) for _ in range(4)) for _ in range(5)),
                    "hostname": "soltato-node-" + secrets.token_hex(3)}
                return self.page(200, "<h1>Approved</h1><p>Go back to RenraTo to finish the USB stick.</p>")
            try:
                body = json.loads(raw)
            except ValueError:
                body = None
            if not isinstance(body, dict):
                return self.send(400, {"error": "invalid request"})
            if path == "/api/maker-link/start":
                if not re.fullmatch("[0-9a-f]{64}", str(body.get("secret_sha256"))):
                    return self.send(400, {"error": "invalid secret"})
                link_id = secrets.token_hex(16)
                LINKS[link_id] = {"sha": body["secret_sha256"], "created": time.time(), "approved": None}
                return self.send(200, {"link_id": link_id})
            if path == "/api/maker-link/poll":
                link = LINKS.get(str(body.get("link_id")))
                secret = str(body.get("secret")).encode()
                if not link or hashlib.sha256(secret).hexdigest() != link["sha"] or time.time() - link["created"] > LIFETIME:
                    return self.send(200, {"status": "expired"})
                if not link["approved"]:
                    return self.send(200, {"status": "pending"})
                return self.send(200, dict(link["approved"], status="ready", origin=ORIGIN))
        self.send(404, {"error": "not found"})


server = ThreadingHTTPServer(("127.0.0.1", 443), Fleet)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Fleet Manager stand-in on %s (127.0.0.1:443)" % ORIGIN, flush=True)
server.serve_forever()
