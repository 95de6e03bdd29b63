#!/usr/bin/env bash
# Builds the native stand-ins into out/, under the file names the runtime probes for the library
# names the client's P/Invoke declarations use.
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/libwintun.dll.so wintun.c
gcc -shared -fPIC -O2 -Wall -o out/libkernel32.so kernel32.c
ln -sf libkernel32.so out/libkernel32.dll.so
gcc -shared -fPIC -O2 -Wall -o out/libuser32.dll.so user32.c
gcc -shared -fPIC -O2 -Wall -o out/libole32.dll.so ole32.c
