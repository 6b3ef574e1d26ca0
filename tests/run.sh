#!/usr/bin/env bash
# Builds and runs all tests: starts the WebDAV test server (tests/webdav-server.sh) and the cloud
# stand-ins (stubs/cloud: Dropbox, Google Drive and OneDrive behind an HTTPS proxy, and Nextcloud),
# runs the xunit project and stops them again. Needs Debian's apache2, apache2-utils, openssl, curl
# and python3.
set -uo pipefail
cd "$(dirname "$0")"
read -r url dir < <(./webdav-server.sh) || { echo "The WebDAV test server did not start." >&2; exit 1; }
trap 'kill "$(cat "$dir/httpd.pid")" 2>/dev/null' EXIT
# Restore first, as the proxy serves only the stand-in's hosts.
dotnet restore Vault.Tests.csproj >/dev/null || exit 1
# Both stand-ins share one folder, so one stand-in CA signs both.
cloud=$(mktemp -d /tmp/vault-cloud-XXXX)
python3 ../stubs/cloud/certs.py "$cloud" >/dev/null || exit 1
python3 ../stubs/cloud/cloud_stub.py --dir "$cloud" --token-lifetime 60 >"$cloud/port" 2>"$cloud/log" &
cloudpid=$!
python3 ../stubs/cloud/nextcloud_stub.py --dir "$cloud" --port "${VAULT_NEXTCLOUD_PORT:-8444}" >"$cloud/url" 2>"$cloud/nextcloud.log" &
trap 'kill "$(cat "$dir/httpd.pid")" '"$cloudpid $!"' 2>/dev/null' EXIT
for _ in $(seq 100); do [ -s "$cloud/port" ] && [ -s "$cloud/url" ] && break; sleep 0.1; done
read -r ncurl <"$cloud/url" || { echo "The Nextcloud stand-in did not start." >&2; exit 1; }
# .NET reads HTTPS_PROXY and SSL_CERT_FILE at start; xdg-open on PATH is the stand-in browser.
export HTTPS_PROXY=http://127.0.0.1:$(cat "$cloud/port") NO_PROXY=127.0.0.1,localhost SSL_CERT_FILE=$cloud/bundle.pem \
    VAULT_CLOUD_DIR=$cloud VAULT_NEXTCLOUD_URL=$ncurl PATH=$PWD/../stubs/cloud:$PATH
VAULT_WEBDAV_URL=$url dotnet test Vault.Tests.csproj "$@" 2>&1 | tee "$cloud/tests.log"
status=${PIPESTATUS[0]}
# One plain closing line: "N passed, N failed, N skipped".
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$cloud/tests.log" | tail -1
exit "$status"
