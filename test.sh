#!/usr/bin/env bash
# Builds everything, starts the stand-ins and the site, and runs all the tests.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
bash "$top/setup.sh"
bash "$top/CommunityForex/run-site.sh"
dotnet test "$top/CommunityForex.slnx" --no-build
