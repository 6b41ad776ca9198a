#!/bin/sh
# Starts the reseller web sites: MariaDB (if it is not running), the database and its registry setting
# (029_user/dbsettings.sh), then mono-fastcgi-server4 behind nginx on 127.0.0.1 with one application per site:
#   /management/                        the partner/tenant portal (src/WelreTor)
#   /management/mylannolix/channel/     the channel site (src/LannolixChannelSignup)
#   /management/signup/                 the partner signup, first brand (src/LeadSignup)
#   /management/lannolixsignup/         the partner signup, second brand (src/LannolixSignup)
#   /reseller/Releases/                 the release-management and download site, first brand (src/reseller/Releases)
#   /reseller/ReleaseLannoLix/          the same site, second brand (src/reseller/ReleaseLannoLix)
#   /reseller/mylannolix/channel/       the vendor's staff list (src/reseller/mylannolix)
#   /cloudenterprise/                   the product documentation (src/cloudenterprise)
#   /builds/                            the build server of the release sites: the folder RESELLER_BUILDS
# Build first (dotnet build FileServerSuite.slnx). Settings from the environment:
#   RESELLER_PORT (8790)   nginx's port       RESELLER_FASTCGI_PORT (9790)   the app server's port
#   RESELLER_DB (suite)    the database       MONO_REGISTRY_PATH    where Mono keeps HKLM (default /etc/mono/registry)
#   RESELLER_RUN (/tmp/suite-reseller-$RESELLER_PORT)   pid files, logs and nginx's temp folders
#   RESELLER_BUILDS ($RESELLER_RUN/builds)   the build server's folders   RESELLER_RELEASES ($RESELLER_RUN/releases)
#     the release sites' local download folders (one per brand, their LocalDownloadRootFolder)
#   AWS_ENDPOINT_URL_S3   the S3 server the release sites' SDK calls (unset: Amazon's)
#   RESELLER_NAMESPACE (http://127.0.0.1:8780/namespace/n.svc/)   the namespace service of the cluster the portal
#     runs on (its LocalNamespaceServer: devices, change numbers, BasePage.NSClient); server/start.sh serves it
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
BUILDS=${RESELLER_BUILDS:-$RUN/builds}
RELEASES=${RESELLER_RELEASES:-$RUN/releases}
mkdir -p "$BUILDS"

for site in WelreTor LannolixChannelSignup LeadSignup LannolixSignup; do
  [ -f "$SRC/$site/bin/$site.dll" ] || { echo "build first: $SRC/$site/bin/$site.dll is missing" >&2; exit 1; }
done
for dll in reseller/Releases/bin/Releases.dll reseller/ReleaseLannoLix/bin/ReleaseLannoLix.dll reseller/mylannolix/bin/mylannolix.dll cloudenterprise/bin/cloudenterprise.dll; do
  [ -f "$SRC/$dll" ] || { echo "build first: $SRC/$dll is missing" >&2; exit 1; }
done

if ! mysqladmin -h 127.0.0.1 -u suite -psuite ping >/dev/null 2>&1; then
  service mariadb start >/dev/null 2>&1 || sudo service mariadb start >/dev/null
fi
sh "$ROOT/029_user/dbsettings.sh" "$SRC/WelreTor/bin" "$RESELLER_DB"

# One fastcgi application per site; nginx hands each request on with the file it names in that site's folder.
SITES="/management/mylannolix/channel:LannolixChannelSignup /management/signup:LeadSignup"
SITES="$SITES /management/lannolixsignup:LannolixSignup /management:WelreTor"
SITES="$SITES /reseller/Releases:reseller/Releases /reseller/ReleaseLannoLix:reseller/ReleaseLannoLix"
SITES="$SITES /reseller/mylannolix:reseller/mylannolix /cloudenterprise:cloudenterprise"
LOCATIONS=""
APPS=""
for s in $SITES; do
  vpath=${s%%:*}; site=${s#*:}
  LOCATIONS="$LOCATIONS
    location ~ ^$vpath(/.*)\$ { fastcgi_pass 127.0.0.1:$FASTCGI_PORT; include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME $SRC/$site\$1; fastcgi_param PATH_INFO \"\"; }"
  APPS="$APPS${APPS:+,}$vpath/:$SRC/$site"
done
# The build server: its folder listings, with the links made absolute as the release sites read them.
LOCATIONS="$LOCATIONS
    location /builds/ { alias $BUILDS/; autoindex on; sub_filter '<a href=\"' '<a href=\"\$uri'; sub_filter_once off; }"
# The release sites' settings for this host (each Web.config reads bin/host.config).
for site in Releases ReleaseLannoLix; do
  mkdir -p "$RELEASES/$site"
  cat > "$SRC/reseller/$site/bin/host.config" <<CONF
<appSettings>
  <add key="DownloadRootUrl" value="http://127.0.0.1:$RESELLER_PORT" />
  <add key="DownloadBrandedWCRootUrl" value="http://127.0.0.1:$RESELLER_PORT" />
  <add key="LocalDownloadRootFolder" value="$RELEASES/$site/" />
</appSettings>
CONF
done
# The portal's node settings (its Web.config reads bin/host.config).
cat > "$SRC/WelreTor/bin/host.config" <<CONF
<appSettings>
  <add key="LocalNamespaceServer" value="${RESELLER_NAMESPACE:-http://127.0.0.1:8780/namespace/n.svc/}" />
</appSettings>
CONF
# The first brand uploads this folder of its download root with each release.
mkdir -p "$RELEASES/Releases/tallanor"
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1; pid $RUN/nginx.pid; error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http { access_log off; client_body_temp_path $RUN/tmp; fastcgi_temp_path $RUN/tmp;
  proxy_temp_path $RUN/tmp; uwsgi_temp_path $RUN/tmp; scgi_temp_path $RUN/tmp;
  fastcgi_read_timeout 3600;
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
