#!/usr/bin/env bash
# Serves the web site and its Web API under Mono's ASP.NET: mono-fastcgi-server4 runs this folder
# (built with `dotnet build 010_Website/Website.csproj`, assemblies in bin/), and nginx in front of it
# terminates HTTPS with a self-signed certificate made here at the first start. `start.sh stop` stops both.
#
# The site reads its database connection string, as the other servers do, from settings.txt in the
# Platform Manager's runtime settings folder under %SystemDrive%: start the SQL Server stand-in first
# with SQLSERVER_SETTINGS_FILE set to the file that WEBSITE_SETTINGS_FILE names below.
#
# Settings (environment, with defaults):
#   WEBSITE_PORT=8443             HTTPS port of nginx on 127.0.0.1
#   WEBSITE_FASTCGI_PORT=9100     port of mono-fastcgi-server4 on 127.0.0.1
#   WEBSITE_STATE=$TMPDIR/website folder of the nginx configuration, certificate, logs and pid files
#   SystemDrive=$WEBSITE_STATE/drive   where the programs look for "Program Files (x86)\..."
set -euo pipefail

SITE="$(cd "$(dirname "$0")" && pwd)"
PORT="${WEBSITE_PORT:-8443}"
FASTCGI_PORT="${WEBSITE_FASTCGI_PORT:-9100}"
STATE="${WEBSITE_STATE:-${TMPDIR:-/tmp}/website}"
export SystemDrive="${SystemDrive:-$STATE/drive}"
# Mono keeps the Windows separators of the settings path as they are: the folder is one name.
WEBSITE_SETTINGS_FILE="$SystemDrive\\Program Files (x86)\\Intel\\Platform Manager\\Runtime\\MeshSettings/settings.txt"

stop_site() {
  if [ -f "$STATE/nginx.pid" ]; then
    nginx -p "$STATE" -c "$STATE/nginx.conf" -s quit 2>/dev/null || true
    for _ in $(seq 1 50); do [ -f "$STATE/nginx.pid" ] || break; sleep 0.1; done
  fi
  if [ -f "$STATE/fastcgi.pid" ]; then
    pid="$(cat "$STATE/fastcgi.pid")"
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null || true
    rm -f "$STATE/fastcgi.pid"
  fi
}

if [ "${1:-}" = stop ]; then
  stop_site
  exit 0
fi

if [ ! -f "$SITE/bin/Website.dll" ]; then
  echo "build the site first: dotnet build 010_Website/Website.csproj" >&2
  exit 1
fi
if [ ! -f "$WEBSITE_SETTINGS_FILE" ]; then
  echo "warning: no database settings in $WEBSITE_SETTINGS_FILE (see the top of this script)" >&2
fi

mkdir -p "$STATE/tmp"
stop_site

if [ ! -f "$STATE/site.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -keyout "$STATE/site.key" -out "$STATE/site.crt" 2>/dev/null
fi

cat > "$STATE/nginx.conf" <<EOF
worker_processes 1;
pid $STATE/nginx.pid;
error_log $STATE/nginx-error.log;
events { worker_connections 256; }
http {
    access_log $STATE/nginx-access.log;
    client_body_temp_path $STATE/tmp/body;
    fastcgi_temp_path $STATE/tmp/fastcgi;
    proxy_temp_path $STATE/tmp/proxy;
    uwsgi_temp_path $STATE/tmp/uwsgi;
    scgi_temp_path $STATE/tmp/scgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$PORT ssl;
        server_name localhost;
        ssl_certificate $STATE/site.crt;
        ssl_certificate_key $STATE/site.key;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            # fastcgi_params passes HTTPS (on over TLS): the application sees a secure request.
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            # The site's first request compiles it under Mono, which takes longer than nginx's minute.
            fastcgi_read_timeout 300s;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
EOF

# Mono's HttpResponse.TransmitFile opens an app-relative file name ("~/Views/...") as it is, from the
# working directory: the server runs in the state folder, where "~" is a link to the site.
ln -sfn "$SITE" "$STATE/~"
cd "$STATE"
nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" \
  /logfile="$STATE/fastcgi.log" /loglevels=Standard >"$STATE/fastcgi.out" 2>&1 &
echo $! > "$STATE/fastcgi.pid"
nginx -p "$STATE" -c "$STATE/nginx.conf"

for _ in $(seq 1 60); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$FASTCGI_PORT") 2>/dev/null; then
    echo "https://localhost:$PORT/"
    exit 0
  fi
  sleep 0.5
done
echo "mono-fastcgi-server4 did not start; see $STATE/fastcgi.out" >&2
exit 1
