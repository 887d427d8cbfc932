#!/usr/bin/env bash
# Starts the web site at http://127.0.0.1:${SITE_PORT:-8080}/ : the stand-ins from stubs/ (if not running),
# then mono-fastcgi-server4 serving CommunityForex/src behind nginx. Build it first (setup.sh).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
data="$top/.data"
port=${SITE_PORT:-8080}
fcgi_port=${FCGI_PORT:-9000}
mkdir -p "$data"
bash "$top/stubs/start-db"
bash "$top/stubs/start-smtp"
if ! (exec 3<>/dev/tcp/127.0.0.1/$fcgi_port) 2>/dev/null; then
    (cd "$here/src" && setsid fastcgi-mono-server4 --applications=/:"$here/src" --socket=tcp:127.0.0.1:$fcgi_port &) \
        > "$data/fastcgi.log" 2>&1 < /dev/null
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
    sed -e "s|@PORT@|$port|; s|@FCGI_PORT@|$fcgi_port|; s|@DATA@|$data|g; s|@ROOT@|$here/src|" "$here/nginx.conf" > "$data/nginx.conf"
    nginx -c "$data/nginx.conf" -g "user root;"
fi
for i in $(seq 1 120); do
    if curl -s -o /dev/null -m 60 "http://127.0.0.1:$port/Login.aspx"; then
        echo "Site: http://127.0.0.1:$port/ (logs in $data)"
        exit 0
    fi
    sleep 1
done
echo "The site did not answer; see $data/fastcgi.log and $data/nginx-error.log" >&2
exit 1
