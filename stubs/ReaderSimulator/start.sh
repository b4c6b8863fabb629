#!/usr/bin/env bash
# Starts the reader simulator (stand-in for a GALNEREL HF reader) on a socat pty pair in FOLDER:
# the program opens FOLDER/port, the simulator serves FOLDER/reader with the state in
# FOLDER/state.txt (written with two tags when missing). Stop it with Ctrl+C or kill.
# Usage: stubs/ReaderSimulator/start.sh FOLDER
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
folder=$(mkdir -p "$1" && cd "$1" && pwd)
[ -f "$folder/state.txt" ] || printf '%s\n' \
    "tag=E004015000000001,28,4,GALNEREL TAG MEMORY CONTENT" \
    "tag=E004015000000002,8,4,SECOND TAG" > "$folder/state.txt"
socat pty,raw,echo=0,link="$folder/port" pty,raw,echo=0,link="$folder/reader" &
socat=$!
while [ ! -e "$folder/reader" ]; do sleep 0.1; done
dotnet "$here/bin/Debug/net10.0/ReaderSimulator.dll" "$folder/reader" "$folder/state.txt" &
simulator=$!
trap 'kill $socat $simulator 2> /dev/null' EXIT
wait $simulator
