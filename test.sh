#!/usr/bin/env bash
# Builds the instrument stand-in and every project in WELVALIX.sln, then runs the tests with the
# stand-in on the native library path.
set -euo pipefail
cd "$(dirname "$0")"
stubs/ftd2xx/build.sh "$PWD/stubs/ftd2xx/bin" >/dev/null
export LD_LIBRARY_PATH="$PWD/stubs/ftd2xx/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet test WELVALIX.sln "$@"
