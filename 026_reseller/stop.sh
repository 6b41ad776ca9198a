#!/bin/sh
# Stops the reseller web sites that start.sh started (same RESELLER_PORT / RESELLER_RUN).
RESELLER_PORT=${RESELLER_PORT:-8790}
RUN=${RESELLER_RUN:-/tmp/suite-reseller-$RESELLER_PORT}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
exit 0
