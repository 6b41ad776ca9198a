#!/bin/sh
# Stops the server web app that start.sh started (same SERVER_PORT / SERVER_RUN).
SERVER_PORT=${SERVER_PORT:-8780}
RUN=${SERVER_RUN:-/tmp/suite-server-$SERVER_PORT}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
exit 0
