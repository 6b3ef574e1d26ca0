#!/usr/bin/env bash
# Starts the program against the cloud stand-ins (no real services): the Dropbox / Google Drive /
# OneDrive stand-in (cloud_stub.py, an HTTPS proxy on 127.0.0.1), the Nextcloud stand-in
# (nextcloud_stub.py, if present) and the Proton Drive stand-in (stubs/proton-drive, if present).
# It writes the stand-in's app registrations into the program's settings folder (keeping the other
# settings), runs the program with HTTPS_PROXY, NO_PROXY, SSL_CERT_FILE and PATH pointing at the
# stand-ins, passes its arguments on to the program and stops the stand-ins it started on exit.
# A second start reuses the stand-ins that are already running, so two windows share the files.
#   VAULT_CLOUD_STATE     state folder (default /tmp/vault-cloud-standin): CA, accounts' files
#   VAULT_CLOUD_PORT      port of the cloud stand-in (default 8441)
#   VAULT_NEXTCLOUD_PORT  port of the Nextcloud stand-in (default 8443)
#   VAULT_CLOUD_GOOGLE_CLIENT=no  leaves out google-drive-client.json (and removes the stand-in's)
set -uo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
state=${VAULT_CLOUD_STATE:-/tmp/vault-cloud-standin}
port=${VAULT_CLOUD_PORT:-8441}
nextcloud_port=${VAULT_NEXTCLOUD_PORT:-8443}
output=$root/Vault.Desktop/bin/Debug/net10.0
mkdir -p "$state"
started=()
trap '[ ${#started[@]} -eq 0 ] || kill "${started[@]}" 2>/dev/null' EXIT

# Builds before the proxy is set: restoring packages needs the package registry.
dotnet build "$root/Vault.Desktop/Vault.Desktop.csproj" -v q -nologo >/dev/null || exit 1

# Starts a stand-in unless one already answers on its port; waits until it listens.
start() { # name port command...
    local name=$1 port=$2; shift 2
    if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        "$@" >"$state/$name.out" 2>"$state/$name.log" &
        started+=($!)
        for _ in $(seq 100); do
            (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && return 0
            kill -0 "$!" 2>/dev/null || break
            sleep 0.1
        done
        echo "The $name stand-in did not start; see $state/$name.log" >&2
        return 1
    fi
}
start cloud "$port" python3 "$here/cloud_stub.py" --dir "$state" --port "$port" || exit 1
echo "Cloud stand-in (Dropbox, Google Drive, OneDrive): proxy http://127.0.0.1:$port, files in $state/accounts"
if [ -f "$here/nextcloud_stub.py" ]; then
    start nextcloud "$nextcloud_port" python3 "$here/nextcloud_stub.py" --dir "$state" --port "$nextcloud_port" || exit 1
    echo "Nextcloud stand-in: server address https://localhost:$nextcloud_port"
fi
if [ -e "$root/stubs/proton-drive/proton-drive" ]; then
    mkdir -p "$output/ProtonDrive"
    ln -sfn "$root/stubs/proton-drive/proton-drive" "$output/ProtonDrive/proton-drive"
    echo "Proton Drive stand-in: $output/ProtonDrive/proton-drive"
fi

# The stand-in's app registrations, in the settings folder where DesktopPreferences reads them.
python3 - "$state/clients.json" "$output/Einstellungen" "${VAULT_CLOUD_GOOGLE_CLIENT:-yes}" <<'PY' || exit 1
import json, os, sys
clients, folder, google = json.load(open(sys.argv[1])), sys.argv[2], sys.argv[3] != "no"
os.makedirs(folder, exist_ok=True)
path = os.path.join(folder, "settings.json")
settings = json.load(open(path)) if os.path.exists(path) else {}
settings.setdefault("cloud", {}).update(clients["cloud"])
with open(path, "w") as out:
    json.dump(settings, out, indent=2)
path = os.path.join(folder, "google-drive-client.json")
if google:
    with open(path, "w") as out:
        json.dump(clients["googleDriveClient"], out, indent=2)
elif os.path.exists(path) and json.load(open(path)) == clients["googleDriveClient"]:
    os.remove(path)
PY

HTTPS_PROXY=http://127.0.0.1:$port NO_PROXY=127.0.0.1,localhost SSL_CERT_FILE=$state/bundle.pem \
    PATH=$here:$PATH dotnet run --no-build --project "$root/Vault.Desktop/Vault.Desktop.csproj" -- "$@"
