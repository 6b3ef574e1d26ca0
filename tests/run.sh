#!/usr/bin/env bash
# Builds and runs all tests: starts the WebDAV test server (tests/webdav-server.sh) and the
# Nextcloud stand-in (stubs/cloud/nextcloud_stub.py), runs the xunit project and stops both again.
# Needs Debian's apache2, apache2-utils, openssl and curl.
set -uo pipefail
cd "$(dirname "$0")"
read -r url dir < <(./webdav-server.sh) || { echo "The WebDAV test server did not start." >&2; exit 1; }
nc=$(mktemp -d /tmp/vault-nextcloud-XXXX)
python3 ../stubs/cloud/nextcloud_stub.py --dir "$nc" --port "${VAULT_NEXTCLOUD_PORT:-8444}" >"$nc/url" 2>"$nc/log" &
ncpid=$!
trap 'kill "$(cat "$dir/httpd.pid")" "$ncpid" 2>/dev/null' EXIT
for _ in $(seq 100); do [ -s "$nc/url" ] && break; sleep 0.1; done
read -r ncurl <"$nc/url" || { echo "The Nextcloud stand-in did not start." >&2; exit 1; }
# .NET reads SSL_CERT_FILE at start; xdg-open on PATH is the stand-in browser.
VAULT_NEXTCLOUD_URL=$ncurl SSL_CERT_FILE=$nc/bundle.pem PATH=$PWD/../stubs/cloud:$PATH \
VAULT_WEBDAV_URL=$url dotnet test Vault.Tests.csproj "$@" 2>&1 | tee /tmp/vault-tests.log
status=${PIPESTATUS[0]}
# One plain closing line: "N passed, N failed".
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' /tmp/vault-tests.log | tail -1
exit "$status"
