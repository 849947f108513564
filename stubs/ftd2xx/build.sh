#!/bin/sh
# Builds the ftd2xx stand-in (see ftd2xx_stub.c) as libftd2xx.dll.so, the name .NET on Linux
# probes for the "ftd2xx.dll" P/Invokes. Usage: build.sh [outdir]  (default: stubs/ftd2xx/bin)
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/bin}
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -Wextra -o "$out/libftd2xx.dll.so" "$here/ftd2xx_stub.c" -lpthread -lm
echo "built $out/libftd2xx.dll.so"
