#!/bin/bash
# Builds and starts the web server (fastcgi-mono-server4 behind nginx, both on 127.0.0.1),
# or stops it: host/server.sh start|stop. The site answers at http://127.0.0.1:8080/.
cd "$(dirname "$0")/.." || exit 1
root=$PWD
mkdir -p .run/nginx-temp
stop() {
    for p in nginx fastcgi; do
        [ -f .run/$p.pid ] && kill "$(cat .run/$p.pid)" 2>/dev/null
        rm -f .run/$p.pid
    done
}
case "${1:-start}" in
start)
    stop
    dotnet build src/AppCompleteGeneric/AppCompleteGeneric.csproj -nologo -v q || exit 1
    MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$root/src/AppCompleteGeneric" \
        /socket=tcp:127.0.0.1:9123 > .run/fastcgi.log 2>&1 &
    echo $! > .run/fastcgi.pid
    nohup nginx -p "$root/" -c host/nginx.conf > .run/nginx.log 2>&1 &
    echo $! > .run/nginx.pid
    echo "Serving http://127.0.0.1:8080/ (the first request compiles the pages: allow a minute)"
    ;;
stop)
    stop
    echo "Stopped"
    ;;
*)
    echo "usage: host/server.sh start|stop"; exit 2
    ;;
esac
