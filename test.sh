#!/usr/bin/env bash
# Builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BTRUpdater.slnx
export PATH="$PWD/stubs/cmd:$PATH"
dotnet test tests/Tests.csproj --no-build
# the ReaderManagement example against the reader simulator
folder=$(mktemp -d)
stubs/ReaderSimulator/start.sh "$folder" > /dev/null &
while [ ! -e "$folder/port" ]; do sleep 0.1; done
dotnet examples/ReaderExample/bin/Debug/net10.0/ReaderExample.dll "$folder/port"
kill $!
wait
