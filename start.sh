#!/usr/bin/env bash
# Starts the back end: MariaDB (started and loaded if needed), the supplier stand-ins of stubs/
# and the host with the six search services on the port of Web.config's "hostPort" (8080).
set -e
cd "$(dirname "$0")"
bash db/setup.sh
dotnet build zenvoTo.csproj -v q -nologo
dotnet build stubs/stubs.csproj -v q -nologo
dotnet stubs/bin/stubs.dll 8091 &
stubs=$!
trap 'kill $stubs 2>/dev/null' EXIT
mono src/zenvoTo/bin/zenvoTo.exe
