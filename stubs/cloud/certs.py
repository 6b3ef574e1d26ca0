#!/usr/bin/env python3
"""Stand-in certificate authority for the cloud stand-ins (no real service): makes, with Debian's
`openssl`, a CA and one server certificate for the hosts the program names, plus a bundle of the
stand-in CA and the system's CAs for SSL_CERT_FILE. Usage: certs.py DIR (kept if already made)."""
import os, subprocess, sys

HOSTS = ["www.dropbox.com", "api.dropboxapi.com", "content.dropboxapi.com", "accounts.google.com",
         "oauth2.googleapis.com", "www.googleapis.com", "login.microsoftonline.com",
         "graph.microsoft.com", "localhost"]
SYSTEM_BUNDLE = "/etc/ssl/certs/ca-certificates.crt"


def ensure(folder):
    """Makes ca.pem, server.pem, server.key and bundle.pem in folder; returns their paths."""
    os.makedirs(folder, exist_ok=True)
    path = lambda name: os.path.join(folder, name)
    if not os.path.exists(path("bundle.pem")):
        run = lambda *args: subprocess.run(["openssl", *args], check=True, capture_output=True)
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj",
            "/CN=Vault cloud stand-in CA", "-keyout", path("ca.key"), "-out", path("ca.pem"))
        run("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=Vault cloud stand-in",
            "-keyout", path("server.key"), "-out", path("server.csr"))
        with open(path("server.ext"), "w") as ext:
            names = ",".join(["DNS:" + host for host in HOSTS] + ["IP:127.0.0.1"])
            ext.write("subjectAltName=" + names + "\nextendedKeyUsage=serverAuth\n")
        run("x509", "-req", "-in", path("server.csr"), "-CA", path("ca.pem"), "-CAkey",
            path("ca.key"), "-CAcreateserial", "-days", "30", "-extfile", path("server.ext"),
            "-out", path("server.pem"))
        with open(path("bundle.tmp"), "wb") as bundle:
            for name in (path("ca.pem"), SYSTEM_BUNDLE):
                if os.path.exists(name):
                    bundle.write(open(name, "rb").read())
        os.replace(path("bundle.tmp"), path("bundle.pem"))
    return {name: path(name + ".pem") for name in ("ca", "server", "bundle")} | {"key": path("server.key")}


if __name__ == "__main__":
    print(ensure(sys.argv[1])["bundle"])
