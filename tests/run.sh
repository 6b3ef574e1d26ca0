#!/usr/bin/env bash
# Builds and runs all tests: starts the WebDAV test server (tests/webdav-server.sh), runs the
# xunit project and stops the server again. Needs Debian's apache2 and apache2-utils.
set -uo pipefail
cd "$(dirname "$0")"
read -r url dir < <(./webdav-server.sh) || { echo "The WebDAV test server did not start." >&2; exit 1; }
trap 'kill "$(cat "$dir/httpd.pid")" 2>/dev/null' EXIT
VAULT_WEBDAV_URL=$url dotnet test Vault.Tests.csproj "$@" 2>&1 | tee /tmp/vault-tests.log
status=${PIPESTATUS[0]}
# One plain closing line: "N passed, N failed".
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' /tmp/vault-tests.log | tail -1
exit "$status"
