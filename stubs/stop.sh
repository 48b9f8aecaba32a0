#!/usr/bin/env bash
# Stops what stubs/start.sh started.
cd "$(dirname "$0")/.."
run=${SITE:-site}/run
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null
[ -f "$run/mono.pid" ] && kill "$(cat "$run/mono.pid")" 2>/dev/null
rm -f "$run/nginx.pid" "$run/mono.pid"
exit 0
