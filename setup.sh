#!/usr/bin/env bash
# Installs what the project needs on a new Debian 12 machine, then builds it (the engine, the site, the stand-ins, the tests).
set -eu
top=$(cd "$(dirname "$0")" && pwd)
packages="mono-complete mono-fastcgi-server4 nginx-light mariadb-server python3-aiosmtpd openssl ca-certificates-mono curl"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
if [ -f "$top/CommunityForex/src/package.json" ]; then
    (cd "$top/CommunityForex/src" && npm install --no-audit --no-fund)
fi
dotnet build "$top/CommunityForex.slnx"
