#!/bin/bash
# Builds and starts the web server (fastcgi-mono-server4 behind nginx, both on 127.0.0.1),
# or stops it: host/server.sh start|stop. The site answers at http://127.0.0.1:8080/.
# As a web host does, it starts the application again when its process ends (the server restarts
# itself that way, e.g. from admin/infoAndErrors.aspx).
cd "$(dirname "$0")/.." || exit 1
root=$PWD
mkdir -p .run/nginx-temp
stop() {
    rm -f .run/keep
    [ -f .run/fastcgi.pid ] && kill -- -"$(cat .run/fastcgi.pid)" 2>/dev/null
    for p in nginx fastcgi; do
        [ -f .run/$p.pid ] && kill "$(cat .run/$p.pid)" 2>/dev/null
        rm -f .run/$p.pid
    done
}
case "${1:-start}" in
start)
    stop
    dotnet build src/AppCompleteGeneric/AppCompleteGeneric.csproj -nologo -v q || exit 1
    touch .run/keep
    setsid bash -c 'while [ -f .run/keep ]; do
        MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$0/src/AppCompleteGeneric" /socket=tcp:127.0.0.1:9123
        sleep 1
    done' "$root" > .run/fastcgi.log 2>&1 < /dev/null &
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
