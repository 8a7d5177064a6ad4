#!/bin/bash
# Builds the stand-ins and the example, starts the server and client stand-ins, runs the example
# against them and stops them again.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/CloudPrintServer -v q -nologo
dotnet build example -v q -nologo
out=example/bin/Debug/net48
port=${PORT:-8765}
storage=$(mktemp -d)
mono stubs/CloudPrintServer/bin/Debug/net48/CloudPrintServer.exe "$port" "$storage" &
server=$!
$out/client/MIVOVEX.Client &
client=$!
trap 'kill $server $client; rm -rf "$storage"' EXIT
until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
MIVOVEX_CLOUDPRINT_URL=http://127.0.0.1:$port/v2.3/ mono $out/Example.exe
