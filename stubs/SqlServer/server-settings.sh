#!/usr/bin/env bash
# Stand-in for the installer's settings step, for the database that start.sh started: makes the
# servers' settings certificate (a self-signed "MeshSettingsCertificate" with its key in Mono's
# machine store) when there is none, then runs server-settings.csx, which writes each server's
# settings, certificates and CRL through the project's own setup code and puts each server's
# message-network certificate in the machine store; this script adds their keys (Mono's X509Store.Add
# keeps none) and gives the recovery server's HTTPS port its certificate (Mono's HttpListener reads
# it from .mono/httplistener/<port>.cer and .pvk in the user's application data). Run it again after
# each start.sh (a fresh database): it first takes out what its last run added. `server-settings.sh
# remove` takes out of the machine store and the HTTPS port certificates everything it added.
#
# Settings (environment, with start.sh's defaults): SQLSERVER_PORT, SQLSERVER_USER,
# SQLSERVER_PASSWORD, SQLSERVER_DATABASE, SQLSERVER_STATE; SERVER_LOG_PATH, the servers' log folder
# (default $SQLSERVER_STATE/logs); SERVER_AUTH_TYPE, the sign-in type of the web server settings (an
# AuthType name: NormalAuthentication (default), WindowsAuthentication, AzureAdAuthentication, ...);
# DIRECTORY_PORT, the directory stand-in's port (8481), the web server's GlobalCatalogPort under
# WindowsAuthentication;
# SWARM_DIRECT_ROUTING, the swarm server's swarmdirectrouting (0 by default; 1 or 2: it reaches Intel AMT
# at the address the endpoint's agent connects from).
set -euo pipefail
# Mono's path mapping (MONO_IOMAP) would put what is added to the machine store's "My" in a folder of
# another case when one exists ("MY").
unset MONO_IOMAP

HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$HERE/../.." && pwd)"
STATE="${SQLSERVER_STATE:-${TMPDIR:-/tmp}/sqlserver-standin}"
LOG_PATH="${SERVER_LOG_PATH:-$STATE/logs}"
COMMON="$ROOT/006_MeshServersCommon/bin/Debug/net48"
# What the last run made for the machine store and the HTTPS port, as PFX files (password "settings").
MADE="$STATE/server-certs"

# Mono keeps the machine store in files: the certificate (DER) in certs/My, its key in keypairs.
MONO_STORE="${MONO_MACHINE_STORE:-/usr/share/.mono}"
LISTENER="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/httplistener"

# Takes out of the machine store the certificate of each PFX given, and the key pair of the same modulus.
remove_from_store() {
  for pfx in "$@"; do
    [ -f "$pfx" ] || continue
    openssl pkcs12 -in "$pfx" -passin pass:settings -nokeys -clcerts 2>/dev/null | openssl x509 -outform DER -out "$pfx.der"
    for f in "$MONO_STORE"/certs/My/*; do if cmp -s "$pfx.der" "$f"; then rm -f "$f"; fi; done
    modulus="$(openssl x509 -inform DER -in "$pfx.der" -noout -modulus | cut -d= -f2 | xxd -r -p | base64 -w0)"
    grep -lF "$modulus" "$MONO_STORE"/keypairs/* 2>/dev/null | while read -r f; do rm -f "$f"; done || true
  done
}

# Mono hands a key of its machine store on (to TLS, X509Certificate2.PrivateKey) only when none of its
# numbers is shorter than its place, which it would fill with a zero byte that BoringSSL refuses.
full_length_key() {
  openssl rsa -in "$1" -noout -text 2>/dev/null | awk '
    /^[a-zA-Z0-9]+:/ { name = $1; next }
    { gsub(/[ :]/, ""); hex[name] = hex[name] $0 }
    END {
      for (n in hex) { h = hex[n]; sub(/^00/, "", h); bytes[n] = length(h) / 2 }
      half = bytes["modulus:"] / 2
      exit !(bytes["privateExponent:"] == 2 * half && bytes["exponent1:"] == half && bytes["exponent2:"] == half && bytes["coefficient:"] == half)
    }'
}

# Takes out what the last run made: its certificates and keys, and each HTTPS port certificate still its own.
remove_made() {
  remove_from_store "$MADE"/*.pfx
  for pfx in "$MADE"/httplistener/*.pfx; do
    [ -f "$pfx" ] || continue
    openssl pkcs12 -in "$pfx" -passin pass:settings -nokeys -clcerts 2>/dev/null | openssl x509 -outform DER -out "$pfx.der"
    port="$(basename "$pfx" .pfx)"
    if cmp -s "$pfx.der" "$LISTENER/$port.cer"; then httpcfg -del -port "$port" >/dev/null; fi
  done
  rm -rf "$MADE"
}

if [ "${1:-}" = remove ]; then
  remove_made
  remove_from_store "$STATE/settings-cert/cert.pfx"
  rm -rf "$STATE/settings-cert"
  exit 0
fi

# A settings certificate already in the machine store is the one the servers use.
if [ ! -f "$STATE/settings-cert/cert.crt" ] && [ "$(certmgr -list -c -m My | grep -c "CN=MeshSettingsCertificate")" = 0 ]; then
  mkdir -p "$STATE/settings-cert"
  cd "$STATE/settings-cert"
  until openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.crt -days 3650 \
    -subj "/CN=MeshSettingsCertificate" 2>/dev/null && full_length_key key.pem; do :; done
  openssl pkcs12 -export -in cert.crt -inkey key.pem -out cert.pfx -passout pass:settings \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -importKey -c -m -p settings My cert.pfx >/dev/null
  certmgr -add -c -m My cert.crt >/dev/null
  cd - >/dev/null
fi

remove_made
mkdir -p "$LOG_PATH" "$MADE"
DB="Data Source=127.0.0.1,${SQLSERVER_PORT:-1433};Initial Catalog=${SQLSERVER_DATABASE:-EMADatabase};User ID=${SQLSERVER_USER:-sa};Password=${SQLSERVER_PASSWORD:-Password1!};Encrypt=false" \
LOG="$LOG_PATH" OUT="$MADE" MONO_PATH="$COMMON" csharp "$HERE/server-settings.csx"

for pfx in "$MADE"/*.pfx; do
  if [ -f "$pfx" ]; then certmgr -importKey -c -m -p settings My "$pfx" >/dev/null; fi
done
# An HTTPS port that already has a certificate (another run's) keeps it.
for pfx in "$MADE"/httplistener/*.pfx; do
  [ -f "$pfx" ] || continue
  port="$(basename "$pfx" .pfx)"
  if [ -e "$LISTENER/$port.cer" ]; then echo "HTTPS port $port keeps the certificate it has ($LISTENER)"
  else httpcfg -add -port "$port" -p12 "$pfx" -pwd settings >/dev/null; fi
done
