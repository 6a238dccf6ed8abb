#!/usr/bin/env bash
# Starts the SQL Server and TEFCloud stand-ins on the sample data, then the app through the
# launcher on this console. The database lives in .data/sqlserver: delete it for fresh sample data.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VelnoTo.Droid.slnx -nologo -v q >&2
mkdir -p .data
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 .data/sqlserver velnoto 'Velnoto.2026' > .data/sqlserver.log 2>&1 &
sql=$!
dotnet stubs/TEFCloud/bin/Debug/net10.0/TEFCloudStub.dll 18080 0012345678 estacion tef2026 > .data/tefcloud.log 2>&1 &
tef=$!
trap 'kill $sql $tef 2>/dev/null' EXIT
for _ in $(seq 50); do
  grep -q listening .data/sqlserver.log && grep -q listening .data/tefcloud.log && break
  sleep 0.2
done
dotnet stubs/Launcher/bin/Debug/net10.0/Launcher.dll
