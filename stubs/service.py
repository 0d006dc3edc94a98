#!/usr/bin/env python3
"""Stand-in for the Alritra online service, which cannot be had here (a small working replacement).

Serves the endpoints the connector calls under /api/ on 127.0.0.1 (App.config's ApiBase points
here), plus two helpers for trying it out: /stub/authorize gives a sign-in code bound to a PKCE
challenge (used by the browser stand-in stubs/xdg-open) and /stub/revoke revokes an account's
devices so that the next call answers 401. Accounts come from --account email:password; devices,
careers and images are kept under --data.

  python3 stubs/service.py --account kapitaen@example.org:geheim [--offer-version 1.8.88.1 --package update.zip]
  curl -X POST 127.0.0.1:8765/stub/revoke -d '{"email":"kapitaen@example.org"}'
"""
import argparse, base64, gzip, hashlib, json, os, re, secrets, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--account", action="append", default=[], help="email:password")
parser.add_argument("--data", default=os.path.join(tempfile.gettempdir(), "alritra-service"))
parser.add_argument("--offer-version", help="version offered as update")
parser.add_argument("--package", help="zip whose size and sha256 the update offer names")
args = parser.parse_args()
accounts = dict(a.split(":", 1) for a in args.account)
os.makedirs(args.data, exist_ok=True)
state_file = os.path.join(args.data, "devices.json")
devices = json.load(open(state_file)) if os.path.exists(state_file) else {}  # token -> {email, label, revoked}
sessions, codes = {}, {}  # session -> email; code -> (challenge, email)


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def new_device(email, label):
    token = secrets.token_urlsafe(32)
    devices[token] = {"email": email, "label": label or "PC", "revoked": False}
    json.dump(devices, open(state_file, "w"))
    return {"device_token": token, "device_label": devices[token]["label"]}


def folder(email, part):
    path = os.path.join(args.data, sha256(email.encode())[:16], part)
    os.makedirs(path, exist_ok=True)
    return path


def held_images(email):
    return sorted(name[:-4] for name in os.listdir(folder(email, "images")))


def store(email, body):
    """Takes a plain packet or the gzip envelope, checks it and keeps each career and image."""
    if body.get("schema") == "alritra.sh3.gzip.v1":
        raw = gzip.decompress(base64.b64decode(body["gzip"]))
        if len(raw) != body["bytes"] or sha256(raw) != body["sha256"]:
            raise ValueError("Paket beschädigt: Größe oder Prüfsumme stimmt nicht.")
        body = json.loads(raw.decode("utf-8"))
    if body.get("schema") != "alritra.sh3.v1" or not isinstance(body.get("careers"), list):
        raise ValueError("Unbekanntes Paketformat.")
    for career in body["careers"]:
        name = re.sub(r"[^\w.-]", "_", str(career.get("name", "")))[:100] or "_"
        with open(os.path.join(folder(email, "careers"), name + ".json"), "w", encoding="utf-8") as out:
            json.dump(career, out, ensure_ascii=False)
    assets = (body.get("crew_portraits") or {}).get("assets") or {}
    for asset in (assets.values() if isinstance(assets, dict) else assets):
        png = base64.b64decode(asset["base64"])
        if sha256(png) != asset["sha256"]:
            raise ValueError("Bild beschädigt.")
        open(os.path.join(folder(email, "images"), asset["sha256"] + ".png"), "wb").write(png)
    return {"ok": True, "careers": len(body["careers"])}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps connections open like the online service; every answer has its Content-Length

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def bearer(self):
        value = self.headers.get("Authorization", "")
        return value[7:] if value.startswith("Bearer ") else ""

    def device(self):
        entry = devices.get(self.bearer())
        return entry if entry and not entry["revoked"] else None

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            return self.answer(400, {"error": "Ungültiges JSON."})
        path = self.path.split("?")[0]
        if path == "/api/auth/login":
            if accounts.get(body.get("email")) != body.get("password") or not body.get("password"):
                return self.answer(401, {"error": "E-Mail oder Passwort falsch."})
            session = secrets.token_hex(16)
            sessions[session] = body["email"]
            return self.answer(200, {"token": session})
        if path == "/api/registerSh3Desktop":
            if self.bearer() not in sessions:
                return self.answer(401, {"error": "Bitte neu anmelden."})
            return self.answer(200, new_device(sessions[self.bearer()], body.get("label")))
        if path == "/stub/authorize":
            if self.bearer() not in sessions or not re.fullmatch(r"[0-9a-f]{64}", str(body.get("challenge"))):
                return self.answer(401, {"error": "Bitte neu anmelden."})
            code = secrets.token_hex(16).upper()
            codes[code] = (body["challenge"], sessions[self.bearer()])
            return self.answer(200, {"code": code})
        if path == "/api/connectorPairSh3":
            challenge, email = codes.pop(str(body.get("code")), (None, None))
            if challenge is None or sha256(str(body.get("verifier", "")).encode("ascii")) != challenge:
                return self.answer(400, {"error": "Anmeldecode ungültig oder abgelaufen."})
            return self.answer(200, new_device(email, body.get("label")))
        if path == "/stub/revoke":
            for entry in devices.values():
                entry["revoked"] = entry["revoked"] or entry["email"] == body.get("email")
            json.dump(devices, open(state_file, "w"))
            return self.answer(200, {"ok": True})
        if path == "/api/getConnectorVersion":
            entry = self.device()
            status = {"ok": True, "version": args.offer_version or body.get("version"), "device_label": entry["label"] if entry else None}
            if args.offer_version and args.package:
                data = open(args.package, "rb").read()
                status.update(download_url="https://media.base44.com/files/public/YOUR_APP_ID/Alritra-Connector-%s.zip" % args.offer_version,
                              sha256=sha256(data), package_size=len(data))
            return self.answer(200, status)
        if path in ("/api/connectorImportSh3", "/api/connectorPortraitSync", "/api/sh3Orders"):
            entry = self.device()
            if entry is None:
                return self.answer(401, {"error": "Gerät nicht verbunden."})
            if path.endswith("sh3Orders"):
                return self.answer(200, {"orders": []})
            if path.endswith("connectorPortraitSync"):
                return self.answer(200, {"hashes": held_images(entry["email"])})
            try:
                return self.answer(200, store(entry["email"], body))
            except (ValueError, KeyError, TypeError, OSError) as error:
                return self.answer(422, {"error": str(error)})
        self.answer(404, {"error": "Unbekannter Endpunkt."})


print("Alritra service stand-in on http://127.0.0.1:%d/api/, data in %s" % (args.port, args.data), flush=True)
ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
