#!/usr/bin/env bash
# Starts Debian's apache2 with mod_dav as a WebDAV server with a login on 127.0.0.1, for the
# WebDavVaultStore tests. Prints the address to export as VAULT_WEBDAV_URL; stop it with
# `kill $(cat "$dir/httpd.pid")`.
set -euo pipefail
dir=$(mktemp -d /tmp/vault-webdav-XXXX)
port=${VAULT_WEBDAV_PORT:-8089}
mods=/usr/lib/apache2/modules
mkdir -p "$dir/dav" "$dir/lock"
htpasswd -cb "$dir/users" tester geheim-123 2>/dev/null
chown -R www-data:www-data "$dir/dav" "$dir/lock"
chmod 755 "$dir"
cat > "$dir/httpd.conf" <<CONF
ServerRoot "$dir"
ServerName 127.0.0.1
Listen 127.0.0.1:$port
PidFile "$dir/httpd.pid"
ErrorLog "$dir/error.log"
User www-data
Group www-data
LoadModule mpm_event_module $mods/mod_mpm_event.so
LoadModule authz_core_module $mods/mod_authz_core.so
LoadModule authz_user_module $mods/mod_authz_user.so
LoadModule authn_core_module $mods/mod_authn_core.so
LoadModule authn_file_module $mods/mod_authn_file.so
LoadModule auth_basic_module $mods/mod_auth_basic.so
LoadModule dav_module $mods/mod_dav.so
LoadModule dav_fs_module $mods/mod_dav_fs.so
DavLockDB "$dir/lock/DavLock"
DocumentRoot "$dir/dav"
<Directory "$dir/dav">
    Dav On
    AuthType Basic
    AuthName "Tresor"
    AuthUserFile "$dir/users"
    Require valid-user
</Directory>
CONF
apache2 -f "$dir/httpd.conf" -k start
for _ in $(seq 50); do [ -f "$dir/httpd.pid" ] && break; sleep 0.1; done
echo "http://tester:geheim-123@127.0.0.1:$port/ $dir"
