#!/usr/bin/env bash
# Starts or stops the project's MapServer (Debian's cgi-mapserver) on 127.0.0.1, serving mapserver.map.
# Usage: server/mapserver.sh start|stop   (port 8091, as the mapfile's ows_onlineresource names it)
set -e
here=$(cd "$(dirname "$0")" && pwd)
run="$here/run"
port=8091
case "$1" in
  start)
    if curl -s "http://127.0.0.1:$port/" > /dev/null; then echo "port $port is already in use" >&2; exit 1; fi
    mkdir -p "$run/cgi-bin"
    cp "$(readlink -f /usr/lib/cgi-bin/mapserv)" "$run/cgi-bin/mapserv"
    printf 'CONFIG\n  ENV\n    MS_MAP_PATTERN "^%s/"\n    MS_MAPFILE "%s/mapserver.map"\n  END\nEND\n' "$here" "$here" > "$run/mapserver.conf"
    cd "$run"
    MAPSERVER_CONFIG_FILE="$run/mapserver.conf" nohup python3 -m http.server --cgi --bind 127.0.0.1 $port > http.log 2>&1 &
    echo $! > pid
    for _ in $(seq 50); do
      kill -0 "$(cat pid)" 2> /dev/null || break
      curl -sf "http://127.0.0.1:$port/cgi-bin/mapserv?SERVICE=WMS&REQUEST=GetCapabilities" > /dev/null && exit 0
      sleep 0.2
    done
    echo "MapServer did not start; see $run/http.log" >&2; exit 1 ;;
  stop)
    if [ -f "$run/pid" ]; then kill "$(cat "$run/pid")" 2> /dev/null || true; fi
    rm -f "$run/pid" ;;
  *)
    echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
