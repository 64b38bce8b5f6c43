#!/bin/bash
# Starts the portal and licence-server stand-ins (stubs/portal.py), then ValviVex against them with the machine of
# stubs/machine.txt; stops the stand-ins when the window closes.
set -e
cd "$(dirname "$0")"
port=8765
dotnet build src/ValviVex/ValviVex.csproj -nologo -v q
python3 stubs/portal.py $port & portal=$!; trap 'kill $portal' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
export RENTERIX_PORTAL_BASE_URL=http://127.0.0.1:$port/ RENTERIX_LICENSE_URL=http://127.0.0.1:$port/api/license-v3/lease RENTERIX_WMI_FILE=$PWD/stubs/machine.txt
$([ -n "$DISPLAY" ] || echo xvfb-run -a) mono src/ValviVex/bin/Debug/net48/ValviVex.exe
