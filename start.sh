#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:$PORT/ (default 8080): fastcgi-mono-server4 serving src/
# behind nginx. Build first (./build.sh). Ctrl-C or SIGTERM stops both.
set -eu
ROOT=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1))}
RUN=$ROOT/.run/$PORT
mkdir -p "$RUN"
sed -e "s#@ROOT@#$ROOT#g" -e "s#@RUN@#$RUN#g" -e "s#@PORT@#$PORT#g" -e "s#@FCGI_PORT@#$FCGI_PORT#g" \
    "$ROOT/nginx.conf.in" > "$RUN/nginx.conf"
export MONO_IOMAP=all
# Each site compiles its pages under its own temp folder, so sites on other ports don't clash.
export TMPDIR=$RUN/tmp
mkdir -p "$TMPDIR"
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:$FCGI_PORT >"$RUN/mono.log" 2>&1 &
MONO_PID=$!
nginx -c "$RUN/nginx.conf" -g 'daemon off;' &
NGINX_PID=$!
trap 'kill $NGINX_PID $MONO_PID 2>/dev/null; wait; exit 0' INT TERM
echo "Open http://127.0.0.1:$PORT/"
wait -n $MONO_PID $NGINX_PID
kill $NGINX_PID $MONO_PID 2>/dev/null || true
