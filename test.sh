#!/usr/bin/env bash
# Builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BTRUpdater.slnx
export PATH="$PWD/stubs/cmd:$PATH"
dotnet test tests/Tests.csproj --no-build
