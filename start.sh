#!/usr/bin/env bash
# Builds and starts the program under Mono against the local portal stand-in (stubs/), on a
# virtual display when there is none. The stand-in keeps its data in ./portal-data.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/BillingApp.csproj -nologo -v q
port=${PORTAL_PORT:-18080}
python3 stubs/portal_stub.py --port "$port" --data portal-data --quiet &
portal=$!
trap 'kill $portal' EXIT
export BILLINGAPP_PORTAL_URL=http://127.0.0.1:$port
run=(mono src/bin/Debug/net48/BillingApp.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1366x768x24" "${run[@]}")
"${run[@]}"
