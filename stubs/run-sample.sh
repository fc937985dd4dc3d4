#!/usr/bin/env bash
# Starts TDataMngr with the telematics server stand-in and its sample data: sets up the database
# tdatamngr (RALRIRO.TDataMngrLib/db/setup.sh), loads stubs/sample.sql, starts the stand-in on
# 127.0.0.1:20500 (its log goes to onlineserver.log in the temporary folder) and runs the program
# until Enter or Ctrl+C.
set -euo pipefail
cd "$(dirname "$0")/.."
bash RALRIRO.TDataMngrLib/db/setup.sh tdatamngr
mysql tdatamngr < stubs/sample.sql
dotnet build -nologo -v q stubs/OnlineServer/OnlineServer.csproj >/dev/null
dotnet build -nologo -v q RALRIRO.TDataMngrLib/TDataMngr.csproj >/dev/null
log="${TMPDIR:-/tmp}/onlineserver.log"
dotnet stubs/OnlineServer/bin/Debug/net10.0/OnlineServer.dll 20500 tdm secret stubs/OnlineServer/sample.csv >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until grep -q Listening "$log"; do kill -0 $server 2>/dev/null || { cat "$log"; exit 1; }; sleep 0.2; done
dotnet RALRIRO.TDataMngrLib/bin/Debug/net10.0/TDataMngr.dll "Server=127.0.0.1;Port=3306;Database=tdatamngr;Uid=tdm;Pwd=tdm"
