#!/bin/sh
# Starts the server web app: MariaDB (if it is not running), the database and its registry setting
# (029_user/dbsettings.sh), then mono-fastcgi-server4 on this folder behind nginx on 127.0.0.1.
# Build first (dotnet build FileServerSuite.slnx). Settings from the environment:
#   SERVER_PORT (8780)   nginx's port       FASTCGI_PORT (9780)   the app server's port
#   SERVER_DB (suite)    the database       MONO_REGISTRY_PATH    where Mono keeps HKLM (default /etc/mono/registry)
#   SERVER_RUN (/tmp/suite-server-$SERVER_PORT)   pid files, logs and nginx's temp folders
#   RELAY_PORT (SERVER_PORT+10000)   the TCP port the storage nodes connect to (the cloud node's listener)
#   BOX_API_URL (https://api.box.com)   the Box API the Box back-end calls
#   GOOGLE_API_URL (Google's)   Drive's API (/drive/v3, /upload/drive/v3) and token endpoint (/token) the Drive worker calls
#   GCS_SERVICE_URL (https://storage.googleapis.com)   the Google Cloud Storage the googlestor worker calls
#   HOSTED_FARM_ID (none)   this cluster's id as a hosting farm (HostedFarmID), which partner portals sign with
# Stop it with server/stop.sh (same settings).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$HERE")
SERVER_PORT=${SERVER_PORT:-8780}
FASTCGI_PORT=${FASTCGI_PORT:-9780}
SERVER_DB=${SERVER_DB:-suite}
RUN=${SERVER_RUN:-/tmp/suite-server-$SERVER_PORT}
RELAY_PORT=${RELAY_PORT:-$((SERVER_PORT + 10000))}
mkdir -p "$RUN/tmp" "$HERE/bin"

# bin/: the assemblies of the projects this app serves, with what they need.
for out in 029_user 014_VelteZo stubs/HostsMgr 031_WcfWebService 004_WebDav 021_VelteZo stubs/NamespaceService; do
  cp -u "$ROOT/$out/bin/Debug/net48/"*.dll "$HERE/bin/"
done

if ! mysqladmin -h 127.0.0.1 -u suite -psuite ping >/dev/null 2>&1; then
  service mariadb start >/dev/null 2>&1 || sudo service mariadb start >/dev/null
fi
sh "$ROOT/029_user/dbsettings.sh" "$HERE/bin" "$SERVER_DB"
# This host's entry of the cluster's web nodes: its external root, on which the storage workers hand out upload and
# download URLs (root;namespace;portal;relay;local storage); and, unless one is set, this server as the backup server.
(cd "$HERE/bin" && csharp -r:./user.dll -e "bool ok = user.ClusterSettings.AddOrUpdateSetting(System.Net.Dns.GetHostName().ToLower(), \"http://127.0.0.1:$SERVER_PORT;http://127.0.0.1:$SERVER_PORT/namespace/n.svc/;http://127.0.0.1:$SERVER_PORT/portal/;127.0.0.1;http://127.0.0.1:$SERVER_PORT/localstor/n.svc/\", user.Common.WEB_NODES);
if (string.IsNullOrEmpty(user.ClusterSettings.GetSingleSetting(\"BackupAP\", \"backup_settings\"))) ok = user.ClusterSettings.AddOrUpdateSetting(\"BackupAP\", \"http://127.0.0.1:$SERVER_PORT\", \"backup_settings\");" </dev/null)
# This run's settings (Web.config's appSettings read them from bin/run.config): where the storage nodes'
# listener binds (SvrAddr, SvrPort), this server's own Azure upload.up, the Box API, the server's own address, the
# Google Drive API, its upload API and token endpoint, Google Cloud Storage, and the hosted farm's id (HostedFarmID).
cat > "$HERE/bin/run.config" <<CONF
<appSettings>
  <add key="LocalNamespaceServer" value="http://127.0.0.1:$SERVER_PORT/namespace/n.svc/" />
  <add key="SvrAddr" value="127.0.0.1" />
  <add key="SvrPort" value="$RELAY_PORT" />
  <add key="AzureUploadUrl" value="http://127.0.0.1:$SERVER_PORT/gladazure/upload.up" />
  <add key="BoxApiUrl" value="${BOX_API_URL:-https://api.box.com}" />
  <add key="GoogleDriveApi" value="${GOOGLE_API_URL:-https://www.googleapis.com}/drive/v3" />
  <add key="GoogleDriveUploadApi" value="${GOOGLE_API_URL:-https://www.googleapis.com}/upload/drive/v3" />
  <add key="GoogleTokenUri" value="${GOOGLE_API_URL:-https://oauth2.googleapis.com}/token" />
  <add key="GCSServiceURL" value="${GCS_SERVICE_URL:-https://storage.googleapis.com}" />
  <add key="HostedFarmID" value="${HOSTED_FARM_ID:-}" />
</appSettings>
CONF
# The WebDAV application (/dav, DorriTixModule) keeps the same assemblies and settings in its own bin/, but asks the
# namespace's second host, /self/namespace/n.svc/: Mono's WCF serves one request of a service host at a time, and a
# request of /namespace/n.svc/ on a WebDAV storage of this server waits for /dav's.
mkdir -p "$HERE/dav/bin"
cp -u "$HERE/bin/"*.dll "$HERE/dav/bin/"
sed 's|/namespace/n.svc/|/self/namespace/n.svc/|' "$HERE/bin/run.config" >"$HERE/dav/bin/run.config"

cat > "$RUN/nginx.conf" <<CONF
worker_processes 1; pid $RUN/nginx.pid; error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http { access_log off; client_max_body_size 0; underscores_in_headers on; client_body_temp_path $RUN/tmp; fastcgi_temp_path $RUN/tmp;
  proxy_temp_path $RUN/tmp; uwsgi_temp_path $RUN/tmp; scgi_temp_path $RUN/tmp;
  fastcgi_read_timeout 3600; fastcgi_request_buffering off; fastcgi_buffering off;
  server { listen 127.0.0.1:$SERVER_PORT;
    location / { root $HERE; fastcgi_pass 127.0.0.1:$FASTCGI_PORT; include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; fastcgi_param PATH_INFO "";
      fastcgi_param HTTP_X_REAL_IP \$remote_addr; } } }
CONF

nohup fastcgi-mono-server4 /applications=/:"$HERE",/dav:"$HERE/dav" /socket=tcp:127.0.0.1:$FASTCGI_PORT /printlog=true \
  >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"
for i in $(seq 1 60); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$SERVER_PORT/Web.config" || true)
  case "$code" in 000|502|504) sleep 1 ;; *) echo "server on http://127.0.0.1:$SERVER_PORT/"; exit 0 ;; esac
done
echo "server did not answer on port $SERVER_PORT (see $RUN)" >&2; exit 1
