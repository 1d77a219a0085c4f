#!/usr/bin/env bash
# Starts the stand-in for the Microsoft identity platform and Microsoft Graph (a sign-in service, not
# rebuilt; see Program.cs): HTTPS on 127.0.0.1 with a self-signed certificate for localhost, made here
# at the first start and trusted in Mono's machine store while the stand-in runs (the sign-in code
# checks the server's certificate). `start.sh stop` stops it and takes that certificate out again.
#
# Settings (environment, with defaults):
#   AZUREAD_PORT=8480                       HTTPS port on 127.0.0.1
#   AZUREAD_STATE=$TMPDIR/azuread-standin   folder of its certificate, log and pid file
#   AZUREAD_ACCOUNTS=accounts.txt here      its accounts and their groups
#   AZUREAD_TENANT_ID, AZUREAD_CLIENT_ID, AZUREAD_CLIENT_SECRET   the application it knows (default:
#                                           the values the web server settings start with)
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
PORT="${AZUREAD_PORT:-8480}"
STATE="${AZUREAD_STATE:-${TMPDIR:-/tmp}/azuread-standin}"
TRUST="${MONO_MACHINE_STORE:-/usr/share/.mono}/new-certs/Trust"

stop_standin() {
  if [ -f "$STATE/azuread.pid" ]; then
    pid="$(cat "$STATE/azuread.pid")"
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$STATE/azuread.pid"
  fi
  if [ -f "$STATE/trusted" ]; then
    rm -f "$(cat "$STATE/trusted")" "$STATE/trusted"
  fi
}

if [ "${1:-}" = stop ]; then
  stop_standin
  exit 0
fi

stop_standin
mkdir -p "$STATE"
if [ ! -f "$STATE/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$STATE/key.pem" -out "$STATE/cert.pem" 2>/dev/null
fi
# Mono finds a trusted certificate by its subject hash: the first free name of that hash.
hash="$(openssl x509 -in "$STATE/cert.pem" -noout -hash)"
n=0
while [ -e "$TRUST/$hash.$n" ]; do n=$((n + 1)); done
mkdir -p "$TRUST"
cp "$STATE/cert.pem" "$TRUST/$hash.$n"
echo "$TRUST/$hash.$n" > "$STATE/trusted"

dotnet build "$HERE/AzureAd.csproj" -nologo -v q -clp:ErrorsOnly >"$STATE/build.log" || { cat "$STATE/build.log" >&2; exit 1; }
AZUREAD_PORT="$PORT" AZUREAD_CERT="$STATE/cert.pem" AZUREAD_KEY="$STATE/key.pem" \
AZUREAD_ACCOUNTS="${AZUREAD_ACCOUNTS:-$HERE/accounts.txt}" \
  nohup dotnet "$HERE/bin/Debug/net10.0/AzureAd.dll" >"$STATE/azuread.log" 2>&1 &
echo $! > "$STATE/azuread.pid"

for _ in $(seq 1 60); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    echo "https://localhost:$PORT/"
    exit 0
  fi
  sleep 0.5
done
echo "the Azure AD stand-in did not start; see $STATE/azuread.log" >&2
exit 1
