#!/usr/bin/env bash
# Builds the native stand-ins into stubs/native/bin: the hid.dll/setupapi.dll/kernel32 stand-in under
# the names .NET looks for, and the pty shim for Mono.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -o bin/libhid.dll.so hid.c
ln -sf libhid.dll.so bin/libsetupapi.dll.so
ln -sf libhid.dll.so bin/libkernel32.dll.so
gcc -shared -fPIC -O2 -o bin/libptyshim.so ptyshim.c -ldl
