#!/usr/bin/env bash
# Starts the market engine against the database stand-in (started here if not running). A key stops it.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/../stubs/start-db"
cd "$here/bin/Debug/net48" && exec mono StockMarketMainEngine.exe
