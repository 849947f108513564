#!/usr/bin/env bash
# Builds the instrument stand-in and the app, then starts the app with the stand-in on the native
# library path. Extra arguments go to the app (e.g. --uitest=all).
set -euo pipefail
cd "$(dirname "$0")"
stubs/ftd2xx/build.sh "$PWD/stubs/ftd2xx/bin" >/dev/null
export LD_LIBRARY_PATH="$PWD/stubs/ftd2xx/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet build WELVALIX.App/WELVALIX.App.csproj -v q -nologo -clp:ErrorsOnly
exec WELVALIX.App/bin/Debug/net10.0/WELVALIX26.App "$@"
