#!/usr/bin/env python3
# Stand-in for the LANDETRO account server and its Telegram bot, not the service itself: it
# answers AuthApi's requests from the accounts of the file given with --accounts, and knows none
# without it (a new address or Telegram name becomes a new account without a subscription), prints e-mail codes on its console
# in place of the mail, confirms Telegram sign-ins at /bot/NAME?start=TOKEN in place of the bot,
# revokes an account's sessions at POST /admin/revoke?account=NAME, and serves an update
# manifest with its archive under /update/. State lives in memory only.
#   python3 stubs/account-api.py [--port 8780] [--accounts FILE]    (LANDETRO_STUB_CODE_SECONDS: code lifetime)
import hashlib, io, json, os, re, secrets, sys, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

CODE_SECONDS = float(os.environ.get("LANDETRO_STUB_CODE_SECONDS", "600"))
EMAIL = re.compile(r"^[^@\s]+@[^@\s]+\.[^@\s]+$")
lock = threading.Lock()
accounts = []
if "--accounts" in sys.argv:
    with open(sys.argv[sys.argv.index("--accounts") + 1], encoding="utf-8") as f:
        accounts = json.load(f)["accounts"]
codes, logins, sessions = {}, {}, {}

def archive():
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as z:
        z.writestr("CyriLin-Setup.exe", b"placeholder installer")
    return buffer.getvalue()

UPDATE = archive()

def account(field, value):
    found = next((a for a in accounts if a.get(field) == value), None)
    if found is None:
        found = {field: value, "username": value.split("@")[0], "avatar": ""}
        accounts.append(found)
    return found

def new_session(owner):
    token = secrets.token_hex(16)
    sessions[token] = owner
    return {"session": token}

class Handler(BaseHTTPRequestHandler):
    # Keeps connections open as the client's pooled HttpClient expects.
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=None, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body if body is not None else {}, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        try:
            if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
                return json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            data = b""
            while size := int(self.rfile.readline().split(b";")[0], 16):
                data += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
            return json.loads(data or b"{}")
        except ValueError:
            return {}

    def owner(self):
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        owner = sessions.get(token)
        return owner if owner in accounts else None

    def do_POST(self):
        url = urlparse(self.path)
        with lock:
            if url.path.endswith("/auth/email/request"):
                email = str(self.body().get("email", "")).strip().lower()
                if not EMAIL.match(email):
                    return self.answer(400, {"error": "invalid_email"})
                code = f"{secrets.randbelow(1_000_000):06d}"
                codes[email] = (code, time.time() + CODE_SECONDS)
                account("email", email)
                print(f"код для {email}: {code}", flush=True)
                return self.answer(200)
            if url.path.endswith("/auth/email/verify"):
                request = self.body()
                email = str(request.get("email", "")).strip().lower()
                code, expires = codes.get(email, (None, 0))
                if code is None or str(request.get("code")) != code:
                    return self.answer(401, {"error": "invalid_code"})
                del codes[email]
                if time.time() > expires:
                    return self.answer(410, {"error": "expired"})
                return self.answer(200, new_session(account("email", email)))
            if url.path.endswith("/admin/revoke"):
                name = parse_qs(url.query).get("account", [""])[0]
                for token, owner in list(sessions.items()):
                    if name in (owner.get("username"), owner.get("email"), owner.get("telegram")):
                        del sessions[token]
                return self.answer(200)
        self.answer(404)

    def do_GET(self):
        url = urlparse(self.path)
        parts = url.path.strip("/").split("/")
        with lock:
            if len(parts) >= 2 and parts[-2] == "bot":
                token = parse_qs(url.query).get("start", [""])[0]
                if not token:
                    return self.answer(400, b"no token", "text/plain; charset=utf-8")
                logins[token] = account("telegram", parts[-1])
                return self.answer(200, "Вход подтверждён — вернитесь в приложение".encode(), "text/plain; charset=utf-8")
            if len(parts) >= 3 and parts[-3:-1] == ["auth", "telegram"]:
                owner = logins.pop(parts[-1], None)
                return self.answer(202) if owner is None else self.answer(200, new_session(owner))
            if parts[-1] == "connect":
                owner = self.owner()
                if owner is None:
                    return self.answer(401, {"error": "session_revoked"})
                if not owner.get("subscription"):
                    return self.answer(402, {"error": "no_subscription"})
                reply = {"user": {"username": owner["username"], "avatar": owner.get("avatar", "")},
                         "subscription": owner["subscription"], "configs": owner.get("configs", []),
                         "reserve_configs": owner.get("reserve_configs", [])}
                if owner.get("protus_key"):
                    reply["protus_key"] = owner["protus_key"]
                if owner.get("landetro"):
                    reply["landetro"] = owner["landetro"]
                return self.answer(200, reply)
            if url.path.endswith("/update/latest.json"):
                base = f"http://{self.headers.get('Host')}/update/"
                return self.answer(200, {"versionCode": 10_001_000, "versionName": "1.0.1", "url": base + "CyriLin-1.0.1.zip",
                                         "sha256": hashlib.sha256(UPDATE).hexdigest(), "size": len(UPDATE), "notes": "Исправления"})
            if url.path.endswith("/update/CyriLin-1.0.1.zip"):
                return self.answer(200, UPDATE, "application/zip")
        self.answer(404)

    def do_DELETE(self):
        with lock:
            owner = self.owner()
            if urlparse(self.path).path.endswith("/account") and owner is not None:
                accounts.remove(owner)
                for token in [t for t, o in sessions.items() if o is owner]:
                    del sessions[token]
                return self.answer(200)
        self.answer(401, {"error": "session_revoked"})

    def log_message(self, format, *args):
        pass

port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 8780
server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
print(f"LANDETRO account API stand-in on http://127.0.0.1:{port}/", flush=True)
server.serve_forever()
