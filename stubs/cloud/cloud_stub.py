#!/usr/bin/env python3
"""Stand-in for the three cloud services the program signs in to and keeps a vault with: Dropbox,
Google Drive and OneDrive (with its Microsoft sign-in). It is no real service and talks to nothing
outside this machine: an HTTPS proxy on 127.0.0.1 that answers CONNECT for the hosts the program
names, ends TLS itself with the stand-in certificate (certs.py) and serves, from the program's own
calls, a sign-in that grants at once (authorize page, token endpoint with PKCE and renewal) and the
storage calls of the three stores, keeping each account's files on disk with real revisions.

Usage: cloud_stub.py --dir DIR [--port PORT] [--token-lifetime SECONDS]
DIR keeps the certificates, clients.json (the stand-in's app registrations in the shapes of the
program's settings) and the accounts' files (DIR/accounts/<service>/<client>/<account>/).
Prints the port when listening.
"""
import argparse, base64, hashlib, html, json, os, re, secrets, ssl, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlencode, urlsplit

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import certs  # noqa: E402

# The app registrations the stand-in knows; start.sh writes them into the program's settings.
CLIENTS = {
    "dropbox": {"client_id": "standin-dropbox-app-key",
                "redirects": ["http://127.0.0.1:53684/dropbox/callback"]},
    "google": {"client_id": "standin-desktop-client.apps.googleusercontent.com",
               "client_secret": "standin-google-secret", "redirects": "loopback"},
    "microsoft": {"client_id": "3f6e1d3c-8a52-4f0b-9d3e-5c1a7b2e4f60", "redirects": "loopback"},
}
ACCOUNTS = {"dropbox": "nutzer@standin.invalid", "google": "nutzer@standin.invalid",
            "microsoft": "nutzer@standin.invalid"}
TENANT = "5a0c2b1e-7d44-4c3a-9e61-2f8b0d9c3a17"
HOSTS = {"www.dropbox.com", "api.dropboxapi.com", "content.dropboxapi.com", "accounts.google.com",
         "oauth2.googleapis.com", "www.googleapis.com", "login.microsoftonline.com",
         "graph.microsoft.com"}
SERVICE_OF_HOST = {"api.dropboxapi.com": "dropbox", "content.dropboxapi.com": "dropbox",
                   "www.googleapis.com": "google", "graph.microsoft.com": "microsoft"}
MS_OIDC_SCOPES = {"openid", "profile", "offline_access"}

lock = threading.RLock()
codes, access_tokens, refresh_tokens, downloads = {}, {}, {}, {}
state = {"dir": ".", "lifetime": 3600}


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


class HttpError(Exception):
    def __init__(self, status, body, content_type="application/json"):
        super().__init__(status)
        self.status, self.body, self.content_type = status, body, content_type


def oauth_error(error, description, status=400):
    return HttpError(status, {"error": error, "error_description": description})


# ---- files of one account: each file has an id, a name, parents and a version that grows ----

class Space:
    def __init__(self, service, client, account):
        self.folder = os.path.join(state["dir"], "accounts", service, client, account)
        os.makedirs(self.folder, exist_ok=True)

    def _meta_path(self, file_id):
        return os.path.join(self.folder, file_id + ".json")

    def files(self):
        result = []
        for name in sorted(os.listdir(self.folder)):
            if name.endswith(".json"):
                with open(os.path.join(self.folder, name)) as meta:
                    result.append(json.load(meta))
        return result

    def find(self, name, parent=None):
        return [meta for meta in self.files() if meta["name"].lower() == name.lower()
                and (parent is None or parent in meta["parents"])]

    def get(self, file_id):
        path = self._meta_path(file_id) if re.fullmatch(r"[0-9a-f]{32}", file_id) else None
        if path is None or not os.path.exists(path):
            return None
        with open(path) as meta:
            return json.load(meta)

    def read(self, meta):
        with open(os.path.join(self.folder, meta["id"] + ".bin"), "rb") as content:
            return content.read()

    def write(self, meta, data):
        """Stores new content for meta (a new file when meta has no id) and returns the metadata."""
        meta = dict(meta)
        meta.setdefault("id", uuid.uuid4().hex)
        meta["version"] = meta.get("version", 0) + 1
        meta["size"] = len(data)
        for suffix, payload in ((".bin", data), (".json", json.dumps(meta).encode())):
            target = os.path.join(self.folder, meta["id"] + suffix)
            with open(target + ".tmp", "wb") as out:
                out.write(payload)
            os.replace(target + ".tmp", target)
        return meta


# ---- sign-in ----

def redirect_allowed(service, redirect_uri):
    allowed = CLIENTS[service]["redirects"]
    if allowed != "loopback":
        return redirect_uri in allowed
    # Desktop and public clients may use any port on the loopback address.
    parts = urlsplit(redirect_uri)
    return parts.scheme == "http" and parts.hostname in ("127.0.0.1", "localhost", "::1")


def authorize(service, query):
    """Grants at once: checks the client and its redirect address, then sends the browser back
    with a one-time code bound to the client, redirect address, PKCE challenge and scope."""
    client_id, redirect_uri = query.get("client_id", ""), query.get("redirect_uri", "")
    if client_id != CLIENTS[service]["client_id"]:
        raise HttpError(400, "Stand-in: unknown client_id " + client_id, "text/plain")
    if not redirect_allowed(service, redirect_uri):
        raise HttpError(400, "Stand-in: redirect_uri not registered: " + redirect_uri, "text/plain")
    params = {"state": query["state"]}
    if query.get("response_type") != "code":
        params["error"] = "unsupported_response_type"
    else:
        code = secrets.token_urlsafe(24)
        scope = query.get("scope", "")
        offline = {"dropbox": query.get("token_access_type") == "offline",
                   "google": query.get("access_type") == "offline",
                   "microsoft": "offline_access" in scope.split()}[service]
        with lock:
            codes[code] = {"service": service, "client_id": client_id, "redirect_uri": redirect_uri,
                           "challenge": query.get("code_challenge"),
                           "method": query.get("code_challenge_method"), "scope": scope,
                           "offline": offline, "expires": time.time() + 600}
        params["code"] = code
        if service == "microsoft":
            params["client_info"] = client_info(ACCOUNTS[service])
    if query.get("response_mode") == "form_post":
        # The browser posts the answer to the redirect address with a form that submits itself.
        fields = "".join('<input type="hidden" name="%s" value="%s">\n' % (html.escape(key), html.escape(value))
                         for key, value in params.items())
        raise HttpError(200, '<html><body onload="document.forms[0].submit()">\n<form method="post" action="%s">\n%s'
                        '</form></body></html>\n' % (html.escape(redirect_uri), fields), "text/html; charset=utf-8")
    raise HttpError(302, redirect_uri + "?" + urlencode(params), "redirect")


def client_info(account):
    return b64url(json.dumps({"uid": str(uuid.uuid5(uuid.NAMESPACE_URL, account)), "utid": TENANT}).encode())


def issue_tokens(grant, with_refresh):
    service, account = grant["service"], ACCOUNTS[grant["service"]]
    token = secrets.token_urlsafe(32)
    access_tokens[token] = {"service": service, "client_id": grant["client_id"], "account": account,
                            "expires": time.time() + state["lifetime"]}
    body = {"access_token": token, "token_type": "Bearer", "expires_in": state["lifetime"]}
    if with_refresh:
        refresh = grant.get("refresh_token") or secrets.token_urlsafe(48)
        refresh_tokens[refresh] = dict(grant, refresh_token=refresh)
        body["refresh_token"] = refresh
    if service == "microsoft":
        body["scope"] = " ".join(s for s in grant["scope"].split() if s not in MS_OIDC_SCOPES)
        oid = str(uuid.uuid5(uuid.NAMESPACE_URL, account))
        now = int(time.time())
        claims = {"aud": grant["client_id"], "iss": f"https://login.microsoftonline.com/{TENANT}/v2.0",
                  "iat": now, "nbf": now, "exp": now + 3600, "name": "Stand-in Nutzer",
                  "oid": oid, "preferred_username": account, "sub": b64url(oid.encode()),
                  "tid": TENANT, "ver": "2.0"}
        header = b64url(json.dumps({"typ": "JWT", "alg": "none"}).encode())
        body["id_token"] = header + "." + b64url(json.dumps(claims).encode()) + "."
        body["client_info"] = client_info(account)
        body["ext_expires_in"] = state["lifetime"]
    return body


def token(service, form):
    client = CLIENTS[service]
    if form.get("client_id") != client["client_id"]:
        raise oauth_error("invalid_client", "unknown client_id", 401)
    if "client_secret" in client and form.get("client_secret") != client["client_secret"]:
        raise oauth_error("invalid_client", "client_secret does not match", 401)
    grant_type = form.get("grant_type")
    with lock:
        if grant_type == "authorization_code":
            grant = codes.pop(form.get("code", ""), None)
            if grant is None or grant["service"] != service or grant["expires"] < time.time():
                raise oauth_error("invalid_grant", "code unknown, used or expired")
            if grant["redirect_uri"] != form.get("redirect_uri"):
                raise oauth_error("invalid_grant", "redirect_uri does not match the authorize request")
            # The program signs in with PKCE (S256) to all three services.
            verifier = form.get("code_verifier", "")
            if grant["method"] != "S256" or b64url(hashlib.sha256(verifier.encode()).digest()) != grant["challenge"]:
                raise oauth_error("invalid_grant", "PKCE code_verifier does not match")
            return issue_tokens(grant, grant["offline"])
        if grant_type == "refresh_token":
            grant = refresh_tokens.get(form.get("refresh_token", ""))
            if grant is None or grant["service"] != service:
                raise oauth_error("invalid_grant", "refresh token unknown or revoked")
            if service == "microsoft":
                grant = dict(grant, scope=form["scope"])
            return issue_tokens(grant, service == "microsoft")
    raise oauth_error("unsupported_grant_type", str(grant_type))


# ---- storage ----

def bearer(handler, service):
    header = handler.headers.get("Authorization", "")
    with lock:
        grant = access_tokens.get(header[7:]) if header.startswith("Bearer ") else None
    if grant is None or grant["service"] != service or grant["expires"] < time.time():
        raise HttpError(401, "Stand-in: access token unknown or expired", "text/plain")
    return Space(service, grant["client_id"], grant["account"])


def dropbox_rev(meta):
    return "%09x%s" % (meta["version"], meta["id"][:8])


def dropbox_meta(meta):
    # The program reads only the revision of the file's metadata.
    return {"rev": dropbox_rev(meta)}


def dropbox_conflict(summary):
    return HttpError(409, {"error_summary": summary})


def dropbox(handler, path, body):
    space = bearer(handler, "dropbox")
    try:
        arg = json.loads(handler.headers.get("Dropbox-API-Arg", ""))
    except ValueError:
        raise HttpError(400, "Error in call: could not decode Dropbox-API-Arg", "text/plain")
    name = arg.get("path", "")
    with lock:
        found = space.find(name)
        current = found[0] if found else None
        if path == "/2/files/download":
            if current is None:
                raise dropbox_conflict("path/not_found/..")
            return 200, space.read(current), {"Dropbox-API-Result": json.dumps(dropbox_meta(current)),
                                               "Content-Type": "application/octet-stream"}
        if path == "/2/files/upload":
            # "add" (without autorename) creates, {".tag": "update", "update": rev} replaces that revision.
            mode = arg["mode"]
            if mode == "add" and current is not None:
                raise dropbox_conflict("path/conflict/file/..")
            if mode != "add":
                if current is None:
                    raise dropbox_conflict("path/not_found/..")
                if dropbox_rev(current) != mode["update"]:
                    raise dropbox_conflict("path/conflict/file/..")
            meta = space.write(current or {"name": name, "parents": []}, body)
            return 200, dropbox_meta(meta), {}
    raise HttpError(404, "Unknown API function", "text/plain")


def google_file(meta, fields):
    """The fields the program asks for (fields=id,version,size or files(id,version,size))."""
    full = {"id": meta["id"], "version": str(meta["version"]), "size": str(meta["size"])}
    return {key: value for key, value in full.items() if key in re.findall(r"[A-Za-z]+", fields)}


def multipart_related(handler, body):
    match = re.search(r'boundary="?([^";]+)"?', handler.headers.get("Content-Type", ""))
    if not match:
        raise HttpError(400, {"error": {"code": 400, "message": "Missing multipart boundary"}})
    parts = []
    for chunk in body.split(b"--" + match.group(1).encode())[1:]:
        if chunk.startswith(b"--"):
            break
        head, _, content = chunk.partition(b"\r\n\r\n")
        parts.append(content[:-2] if content.endswith(b"\r\n") else content)
    if len(parts) != 2:
        raise HttpError(400, {"error": {"code": 400, "message": "Expected metadata and media parts"}})
    return json.loads(parts[0]), parts[1]


def google(handler, method, url, body):
    space = bearer(handler, "google")
    query = {key: values[0] for key, values in parse_qs(url.query).items()}
    fields = query.get("fields", "")
    not_found = HttpError(404, {"error": {"code": 404, "message": "File not found."}})
    with lock:
        if method == "GET" and url.path == "/drive/v3/files":
            if query.get("spaces") != "appDataFolder":
                raise HttpError(403, {"error": {"code": 403, "message": "The granted scopes do not give access to all of the requested spaces."}})
            name = re.search(r"name\s*=\s*'((?:[^'\\]|\\.)*)'", query["q"]).group(1)
            return 200, {"files": [google_file(meta, fields) for meta in space.files() if meta["name"] == name]}, {}
        match = re.fullmatch(r"/drive/v3/files/([^/]+)", url.path)
        if method == "GET" and match and query.get("alt") == "media":
            meta = space.get(unquote(match.group(1)))
            if meta is None:
                raise not_found
            return 200, space.read(meta), {"Content-Type": "application/octet-stream"}
        if method == "POST" and url.path == "/upload/drive/v3/files":
            if query.get("uploadType") != "multipart":
                raise HttpError(400, {"error": {"code": 400, "message": "Unsupported uploadType"}})
            metadata, content = multipart_related(handler, body)
            if metadata.get("parents") != ["appDataFolder"]:
                raise HttpError(403, {"error": {"code": 403, "message": "The granted scopes do not allow this parent."}})
            meta = space.write({"name": metadata["name"], "parents": ["appDataFolder"]}, content)
            return 200, google_file(meta, fields), {}
        match = re.fullmatch(r"/upload/drive/v3/files/([^/]+)", url.path)
        if method == "PATCH" and match:
            meta = space.get(unquote(match.group(1)))
            if meta is None:
                raise not_found
            return 200, google_file(space.write(meta, body), fields), {}
    raise not_found


def graph_etag(meta):
    return '"{%s},%d"' % (meta["id"].upper(), meta["version"])


def graph_item(handler, meta):
    with lock:
        ticket = secrets.token_urlsafe(24)
        downloads[ticket] = (handler.space_key, meta["id"], meta["version"], time.time() + 3600)
    # The fields the program reads: eTag, size and the pre-authenticated download address.
    return {"eTag": graph_etag(meta), "size": meta["size"],
            "@microsoft.graph.downloadUrl": "https://graph.microsoft.com/standin-download/" + ticket}


def graph(handler, method, url, body):
    match = re.fullmatch(r"/standin-download/([A-Za-z0-9_-]+)", url.path)
    if method == "GET" and match:
        # Pre-authenticated download address: no bearer token, the ticket names file and version.
        with lock:
            ticket = downloads.get(match.group(1))
        if ticket is None or ticket[3] < time.time():
            raise HttpError(401, {"error": {"code": "unauthenticated", "message": "Download link expired."}})
        space = Space(*ticket[0])
        meta = space.get(ticket[1])
        if meta is None or meta["version"] != ticket[2]:
            raise HttpError(404, {"error": {"code": "itemNotFound", "message": "The resource could not be found."}})
        return 200, space.read(meta), {"Content-Type": "application/octet-stream"}
    space = bearer(handler, "microsoft")
    handler.space_key = space.folder.split(os.sep)[-3:]
    match = re.fullmatch(r"/v1\.0/me/drive/special/approot:/([^:]+?)(:/content)?", unquote(url.path))
    not_found = HttpError(404, {"error": {"code": "itemNotFound", "message": "The resource could not be found."}})
    if not match:
        raise not_found
    query = {key: values[0] for key, values in parse_qs(url.query).items()}
    with lock:
        found = space.find(match.group(1), "approot")
        current = found[0] if found else None
        if method == "GET" and not match.group(2):
            if current is None:
                raise not_found
            return 200, graph_item(handler, current), {}
        if method == "PUT" and match.group(2):
            if_match = handler.headers.get("If-Match")
            if if_match is not None:
                if current is None:
                    raise not_found
                if if_match != graph_etag(current):
                    raise HttpError(412, {"error": {"code": "resourceModified", "message": "ETag does not match current item's value"}})
            if current is not None and query.get("@microsoft.graph.conflictBehavior") == "fail":
                raise HttpError(409, {"error": {"code": "nameAlreadyExists", "message": "The specified item name already exists."}})
            meta = space.write(current or {"name": match.group(1), "parents": ["approot"]}, body)
            return 201 if current is None else 200, graph_item(handler, meta), {}
    raise HttpError(405, {"error": {"code": "invalidRequest", "message": "Method not allowed."}})


# ---- HTTP: the proxy's CONNECT, then the served hosts ----

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "CloudStandIn"
    host = None

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.host or "-", fmt % args))

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host not in HOSTS or port != "443":
            self.send_error(403, "The cloud stand-in serves only its own hosts")
            self.close_connection = True
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.host = host
        self.close_connection = False

    def read_body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def respond(self, status, body, headers):
        if status == 302:
            headers, body = {"Location": body}, b""
        elif isinstance(body, (dict, list)):
            headers.setdefault("Content-Type", "application/json")
            body = json.dumps(body).encode()
        elif isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        for key, value in headers.items():
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        self.wfile.flush()

    def serve(self):
        url = urlsplit(self.path)
        body = self.read_body()
        method, host, path = self.command, self.host, url.path
        query = {key: values[0] for key, values in parse_qs(url.query).items()}
        form = lambda: {key: values[0] for key, values in parse_qs(body.decode()).items()}
        try:
            if host == "www.dropbox.com" and path == "/oauth2/authorize":
                authorize("dropbox", query)
            if host == "api.dropboxapi.com" and path == "/oauth2/token" and method == "POST":
                return self.respond(200, token("dropbox", form()), {})
            if host == "content.dropboxapi.com" and method == "POST":
                return self.respond(*dropbox(self, path, body))
            if host == "accounts.google.com" and path == "/o/oauth2/v2/auth":
                authorize("google", query)
            if host == "oauth2.googleapis.com" and path == "/token" and method == "POST":
                return self.respond(200, token("google", form()), {})
            if host == "www.googleapis.com":
                return self.respond(*google(self, method, url, body))
            if host == "login.microsoftonline.com":
                match = re.fullmatch(r"/([^/]+)/(oauth2/v2\.0/(authorize|token)|discovery/instance)", path)
                if match and match.group(3) == "authorize":
                    authorize("microsoft", query)
                if match and match.group(3) == "token" and method == "POST":
                    return self.respond(200, token("microsoft", form()), {})
                if match and match.group(2) == "discovery/instance":
                    return self.respond(200, {
                        "tenant_discovery_endpoint": "https://login.microsoftonline.com/" + match.group(1) + "/v2.0/.well-known/openid-configuration",
                        "api-version": "1.1", "metadata": [{"preferred_network": "login.microsoftonline.com",
                        "preferred_cache": "login.microsoftonline.com", "aliases": ["login.microsoftonline.com"]}]}, {})
            if host == "graph.microsoft.com":
                return self.respond(*graph(self, method, url, body))
            raise HttpError(404, "The cloud stand-in does not serve %s %s%s" % (method, host, path), "text/plain")
        except HttpError as error:
            headers = {} if error.content_type in ("application/json", "redirect") else {"Content-Type": error.content_type}
            self.respond(error.status, error.body, headers)

    do_GET = do_POST = do_PUT = do_PATCH = serve


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--dir", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--token-lifetime", type=int, default=3600, help="access token lifetime in seconds")
    options = parser.parse_args()
    state["dir"], state["lifetime"] = os.path.abspath(options.dir), options.token_lifetime
    paths = certs.ensure(state["dir"])
    with open(os.path.join(state["dir"], "clients.json"), "w") as out:
        # In the shapes the program reads: the settings file's "cloud" section and the
        # google-drive-client.json of its settings folder.
        json.dump({"cloud": {"dropboxAppKey": CLIENTS["dropbox"]["client_id"],
                             "oneDriveClientId": CLIENTS["microsoft"]["client_id"]},
                   "googleDriveClient": {"installed": {key: CLIENTS["google"][key]
                                                       for key in ("client_id", "client_secret")}}},
                  out, indent=2)
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(paths["server"], paths["key"])
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
