#!/usr/bin/env bash
# Starts the stand-in SelveVel server on this machine, with the data file from stubs/, and the
# example against it. Usage: bash examples/run.sh <folder> [port]
set -euo pipefail
cd "$(dirname "$0")/.."
folder=${1:?usage: bash examples/run.sh <folder> [port]}
port=${2:-8080}
dotnet build stubs/SelveVelServer -nologo -v q >/dev/null
dotnet build examples/Example -nologo -v q >/dev/null
mono stubs/SelveVelServer/bin/Debug/net48/SelveVelServer.exe "127.0.0.1:$port" stubs/SelveVelServer/selvevel-data.json refresh-me &
trap 'kill $!' EXIT
sleep 1
mono examples/Example/bin/Debug/net48/Example.exe "http://127.0.0.1:$port" "$folder" refresh-me
