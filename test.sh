#!/usr/bin/env bash
# Builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BTRUpdater.slnx
stubs/native/build.sh
export PATH="$PWD/stubs/cmd:$PATH" LD_LIBRARY_PATH="$PWD/stubs/native/bin"
dotnet test tests/Tests.csproj --no-build
# BTRUpdater's models and the port scan under Mono (see tests/Mono)
(cd tests/Mono/bin/Debug/net48 && LD_PRELOAD="$LD_LIBRARY_PATH/libptyshim.so" \
    mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" MonoTests.dll)
# network readers under Mono against the low-level service stand-in (see tests/Network)
(cd tests/Network/bin/Debug/net48 && \
    mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" NetworkTests.dll)
# the ReaderManagement example against the reader simulator
folder=$(mktemp -d)
stubs/ReaderSimulator/start.sh "$folder" > /dev/null &
while [ ! -e "$folder/port" ]; do sleep 0.1; done
dotnet examples/ReaderExample/bin/Debug/net10.0/ReaderExample.dll "$folder/port"
kill $!
wait
