#!/bin/sh
# Starts the reseller web sites: MariaDB (if it is not running), the database and its registry setting
# (029_user/dbsettings.sh), then mono-fastcgi-server4 behind nginx on 127.0.0.1 with one application per site:
#   /management/                        the partner/tenant portal (src/WelreTor)
#   /management/mylannolix/channel/     the channel site (src/LannolixChannelSignup)
#   /management/signup/                 the partner signup, first brand (src/LeadSignup)
#   /management/lannolixsignup/         the partner signup, second brand (src/LannolixSignup)
# Build first (dotnet build FileServerSuite.slnx). Settings from the environment:
#   RESELLER_PORT (8790)   nginx's port       RESELLER_FASTCGI_PORT (9790)   the app server's port
#   RESELLER_DB (suite)    the database       MONO_REGISTRY_PATH    where Mono keeps HKLM (default /etc/mono/registry)
#   RESELLER_RUN (/tmp/suite-reseller-$RESELLER_PORT)   pid files, logs and nginx's temp folders
# Stop it with 026_reseller/stop.sh (same settings).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$HERE")
SRC="$HERE/src"
RESELLER_PORT=${RESELLER_PORT:-8790}
FASTCGI_PORT=${RESELLER_FASTCGI_PORT:-9790}
RESELLER_DB=${RESELLER_DB:-suite}
RUN=${RESELLER_RUN:-/tmp/suite-reseller-$RESELLER_PORT}
mkdir -p "$RUN/tmp"

for site in WelreTor LannolixChannelSignup LeadSignup LannolixSignup; do
  [ -f "$SRC/$site/bin/$site.dll" ] || { echo "build first: $SRC/$site/bin/$site.dll is missing" >&2; exit 1; }
done

if ! mysqladmin -h 127.0.0.1 -u suite -psuite ping >/dev/null 2>&1; then
  service mariadb start >/dev/null 2>&1 || sudo service mariadb start >/dev/null
fi
sh "$ROOT/029_user/dbsettings.sh" "$SRC/WelreTor/bin" "$RESELLER_DB"

# One fastcgi application per site; nginx hands each request on with the file it names in that site's folder.
SITES="/management/mylannolix/channel:LannolixChannelSignup /management/signup:LeadSignup"
SITES="$SITES /management/lannolixsignup:LannolixSignup /management:WelreTor"
LOCATIONS=""
APPS=""
for s in $SITES; do
  vpath=${s%%:*}; site=${s#*:}
  LOCATIONS="$LOCATIONS
    location ~ ^$vpath(/.*)\$ { fastcgi_pass 127.0.0.1:$FASTCGI_PORT; include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME $SRC/$site\$1; fastcgi_param PATH_INFO \"\"; }"
  APPS="$APPS${APPS:+,}$vpath/:$SRC/$site"
done
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1; pid $RUN/nginx.pid; error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http { access_log off; client_body_temp_path $RUN/tmp; fastcgi_temp_path $RUN/tmp;
  proxy_temp_path $RUN/tmp; uwsgi_temp_path $RUN/tmp; scgi_temp_path $RUN/tmp;
  server { listen 127.0.0.1:$RESELLER_PORT;$LOCATIONS } }
CONF

# Its own temp folder: ASP.NET compiles the pages there, and another run of these folders must not clean it.
TMPDIR="$RUN/tmp" nohup fastcgi-mono-server4 /applications="$APPS" /socket=tcp:127.0.0.1:$FASTCGI_PORT /printlog=true \
  >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"
for i in $(seq 1 60); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$RESELLER_PORT/management/Web.config" || true)
  case "$code" in 000|502|504) sleep 1 ;; *) echo "reseller sites on http://127.0.0.1:$RESELLER_PORT/management/"; exit 0 ;; esac
done
echo "reseller sites did not answer on port $RESELLER_PORT (see $RUN)" >&2; exit 1
