#!/usr/bin/env bash
# Builds, then runs the stand-ins on https://localhost:5443 and the service (under mono-service)
# against them, with stubs/Settings.json and certs/SyncCert.pfx beside the service, until SIGTERM
# or Ctrl+C. Run `bash stubs/setup.sh` as root once before. The stand-ins' output goes to
# stubs/out (contacts.csv, calendars.json); the service logs to AzureCatalogSynch.log beside it.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
service="$stubs/../AzureCatalogSynchService/bin/Debug/net48"

dotnet build "$stubs/../AzureCatalogSynch.sln" -v q -nologo
mkdir -p "$stubs/out" "$service/cert"
cp "$stubs/Settings.json" "$service/Settings.json"
cp "$stubs/certs/SyncCert.pfx" "$service/cert/SyncCert.pfx"

dotnet "$stubs/bin/Debug/net10.0/Stubs.dll" --urls https://localhost:5443 --data "$stubs/graph-data.json" \
    --out "$stubs/out" --pagesize 100 --clientid azurecatalogsynch --clientsecret stub-client-secret \
    --appid 11111111-2222-3333-4444-555555555555 --certs "$stubs/certs" &
stub=$!
until (exec 3<>/dev/tcp/localhost/5443) 2>/dev/null; do sleep 0.5; done

cd "$service"
MONO_IOMAP=all mono-service --no-daemon -l:"$stubs/out/service.lock" AzureCatalogSynchService.exe &
svc=$!
echo "Stand-ins (pid $stub) and service (pid $svc) running; log: $service/AzureCatalogSynch.log"

trap 'kill -TERM $svc $stub 2>/dev/null || true' INT TERM
wait $svc || true
kill -TERM $stub 2>/dev/null || true
wait $stub || true
