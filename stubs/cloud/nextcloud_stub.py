#!/usr/bin/env python3
"""Stand-in for a Nextcloud server (no real service), written from the program's NextcloudSession:
the browser login flow (index.php/login/v2 and its poll), the user call (ocs/v1.php/cloud/user),
deleting the app password (ocs/v2.php/core/apppassword) and GET/PUT of files under
remote.php/dav/files/<account>/ with ETags and If-Match / If-None-Match: *. It answers over HTTPS
on 127.0.0.1 with a certificate of the stand-in CA (certs.py); the program is given
https://localhost:PORT as server. The login page grants at once for the stand-in account "tester".
Files and app passwords are kept under DIR. Usage: nextcloud_stub.py --dir DIR --port PORT"""
import argparse, base64, hashlib, json, os, secrets, ssl, sys, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

import certs

ACCOUNT = "tester"
FILES = "/remote.php/dav/files/"
lock = threading.Lock()
flows = {}  # poll token -> {"flow": login page id, "result": poll answer once granted}


def etag(path):
    info = os.stat(path)
    return '"' + hashlib.sha256(f"{info.st_mtime_ns}:{info.st_size}:{info.st_ino}".encode()).hexdigest()[:32] + '"'


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def base(self):
        return "https://" + self.headers["Host"] + "/"

    def send(self, status, body=b"", headers=None):
        """Sends a JSON answer (dict) or the bytes of a file, with the given headers."""
        content_type = "application/json" if isinstance(body, dict) else "application/octet-stream"
        if isinstance(body, dict):
            body = json.dumps(body).encode()
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def account(self):
        """The account whose app password the Basic header carries, or None."""
        value = self.headers.get("Authorization", "")
        if not value.startswith("Basic "):
            return None
        login, _, password = base64.b64decode(value[6:]).decode().partition(":")
        passwords = load_passwords(self.server.folder)
        return login if passwords.get(hashlib.sha256(password.encode()).hexdigest()) == login else None

    def route(self):
        path = urllib.parse.urlsplit(self.path).path
        if self.command == "POST" and path == "/index.php/login/v2":
            token, flow = secrets.token_urlsafe(32), secrets.token_urlsafe(16)
            with lock:
                flows[token] = {"flow": flow, "result": None}
            return self.send(200, {"poll": {"token": token, "endpoint": self.base() + "index.php/login/v2/poll"},
                                   "login": self.base() + "index.php/login/v2/flow/" + flow})
        if self.command == "GET" and path.startswith("/index.php/login/v2/flow/"):
            flow = path.rsplit("/", 1)[1]
            with lock:
                pending = [f for f in flows.values() if f["flow"] == flow and f["result"] is None]
                if not pending:
                    return self.send(404)
                password = secrets.token_urlsafe(48)
                passwords = load_passwords(self.server.folder)
                passwords[hashlib.sha256(password.encode()).hexdigest()] = ACCOUNT
                save_passwords(self.server.folder, passwords)
                os.makedirs(os.path.join(self.server.folder, "files", ACCOUNT), exist_ok=True)
                pending[0]["result"] = {"server": self.base().rstrip("/"), "loginName": ACCOUNT, "appPassword": password}
            return self.send(200)
        if self.command == "POST" and path == "/index.php/login/v2/poll":
            token = urllib.parse.parse_qs(self.body().decode()).get("token", [""])[0]
            with lock:
                flow = flows.get(token)
                if flow is None or flow["result"] is None:
                    return self.send(404)
                del flows[token]  # the app password is handed out once
            return self.send(200, flow["result"])
        if path == "/ocs/v1.php/cloud/user" and self.command == "GET":
            user = self.account()
            if user is None:
                return self.send(401)
            # The program reads only the account's id.
            return self.send(200, {"ocs": {"data": {"id": user}}})
        if path == "/ocs/v2.php/core/apppassword" and self.command == "DELETE":
            if self.account() is None:
                return self.send(401)
            _, _, password = base64.b64decode(self.headers["Authorization"][6:]).decode().partition(":")
            with lock:
                passwords = load_passwords(self.server.folder)
                passwords.pop(hashlib.sha256(password.encode()).hexdigest(), None)
                save_passwords(self.server.folder, passwords)
            return self.send(200)
        if path.startswith(FILES) and self.command in ("GET", "PUT"):
            return self.file(urllib.parse.unquote(path[len(FILES):]))
        self.send(404)

    def file(self, rest):
        user = self.account()
        if user is None:
            return self.send(401)
        parts = rest.split("/")
        if parts[0] != user or len(parts) < 2 or any(p in ("", ".", "..") or "\\" in p for p in parts[1:]):
            return self.send(403)
        path = os.path.join(self.server.folder, "files", *parts)
        if self.command == "GET":
            try:
                with lock:
                    data, tag = open(path, "rb").read(), etag(path)
            except FileNotFoundError:
                return self.send(404)
            return self.send(200, data, {"ETag": tag})
        data = self.body()
        with lock:
            exists = os.path.isfile(path)
            match, none_match = self.headers.get("If-Match"), self.headers.get("If-None-Match")
            if none_match == "*" and exists or match is not None and (not exists or match != etag(path)):
                return self.send(412)
            with open(path + ".part", "wb") as out:
                out.write(data)
            os.replace(path + ".part", path)
            tag = etag(path)
        # The ETag of the written file, so the program needs no HEAD request for it.
        self.send(204 if exists else 201, b"", {"ETag": tag})

    do_GET = do_PUT = do_POST = do_DELETE = route

    def log_message(self, format, *args):
        sys.stderr.write("nextcloud stand-in: " + format % args + "\n")


def load_passwords(folder):
    try:
        return json.load(open(os.path.join(folder, "app-passwords.json")))
    except FileNotFoundError:
        return {}


def save_passwords(folder, passwords):
    path = os.path.join(folder, "app-passwords.json")
    with open(path + ".tmp", "w") as out:
        json.dump(passwords, out)
    os.replace(path + ".tmp", path)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Nextcloud stand-in (no real service)")
    parser.add_argument("--dir", required=True)
    parser.add_argument("--port", type=int, default=8443)
    args = parser.parse_args()
    paths = certs.ensure(args.dir)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.folder = os.path.abspath(args.dir)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(paths["server"], paths["key"])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("https://localhost:%d" % server.server_port, flush=True)
    server.serve_forever()
