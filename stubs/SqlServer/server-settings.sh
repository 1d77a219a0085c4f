#!/usr/bin/env bash
# Stand-in for the installer's settings step, for the database that start.sh started: makes the
# servers' settings certificate (a self-signed "MeshSettingsCertificate" with its key in Mono's
# machine store) when there is none, then runs server-settings.csx, which writes each server's
# settings and certificates through the project's own setup code. Run it again after each start.sh
# (a fresh database). `server-settings.sh remove` takes the certificate it made out of the machine
# store again.
#
# Settings (environment, with start.sh's defaults): SQLSERVER_PORT, SQLSERVER_USER,
# SQLSERVER_PASSWORD, SQLSERVER_DATABASE, SQLSERVER_STATE; SERVER_LOG_PATH, the servers' log folder
# (default $SQLSERVER_STATE/logs); SERVER_AUTH_TYPE, the sign-in type of the web server settings (an
# AuthType name: NormalAuthentication (default), WindowsAuthentication, AzureAdAuthentication, ...).
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$HERE/../.." && pwd)"
STATE="${SQLSERVER_STATE:-${TMPDIR:-/tmp}/sqlserver-standin}"
LOG_PATH="${SERVER_LOG_PATH:-$STATE/logs}"
COMMON="$ROOT/006_MeshServersCommon/bin/Debug/net48"

# Mono keeps the machine store in files: the certificate (DER) in certs/My, its key in keypairs.
MONO_STORE="${MONO_MACHINE_STORE:-/usr/share/.mono}"

if [ "${1:-}" = remove ]; then
  if [ -f "$STATE/settings-cert/cert.crt" ]; then
    der="$STATE/settings-cert/cert.der"
    openssl x509 -in "$STATE/settings-cert/cert.crt" -outform DER -out "$der"
    for f in "$MONO_STORE"/certs/My/*; do cmp -s "$der" "$f" && rm -f "$f"; done
    modulus="$(openssl x509 -in "$STATE/settings-cert/cert.crt" -noout -modulus | cut -d= -f2 | xxd -r -p | base64 -w0)"
    grep -lF "$modulus" "$MONO_STORE"/keypairs/* 2>/dev/null | while read -r f; do rm -f "$f"; done
    rm -rf "$STATE/settings-cert"
  fi
  exit 0
fi

# A settings certificate already in the machine store is the one the servers use.
if [ ! -f "$STATE/settings-cert/cert.crt" ] && [ "$(certmgr -list -c -m My | grep -c "CN=MeshSettingsCertificate")" = 0 ]; then
  mkdir -p "$STATE/settings-cert"
  cd "$STATE/settings-cert"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.crt -days 3650 \
    -subj "/CN=MeshSettingsCertificate" 2>/dev/null
  openssl pkcs12 -export -in cert.crt -inkey key.pem -out cert.pfx -passout pass:settings \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -importKey -c -m -p settings My cert.pfx >/dev/null
  certmgr -add -c -m My cert.crt >/dev/null
  cd - >/dev/null
fi

mkdir -p "$LOG_PATH"
DB="Data Source=127.0.0.1,${SQLSERVER_PORT:-1433};Initial Catalog=${SQLSERVER_DATABASE:-EMADatabase};User ID=${SQLSERVER_USER:-sa};Password=${SQLSERVER_PASSWORD:-Password1!};Encrypt=false" \
LOG="$LOG_PATH" MONO_PATH="$COMMON" csharp "$HERE/server-settings.csx"
