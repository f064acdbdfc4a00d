#!/usr/bin/env bash
# Builds the solution, starts the EFR stand-in on EFR_PORT (default 5618) unless START_EFR=no, and
# runs the front program stand-in with the plug-in loaded, its EFR address pointed at that port.
# Options go on to the front program stand-in, e.g. --terminal "Till 2" for the second terminal.
set -euo pipefail
cd "$(dirname "$0")"
port=${EFR_PORT:-5618}
dotnet build EfstaEs.sln -nologo -v q >&2
if [ "${START_EFR:-yes}" != no ]; then
  mono stubs/EfrService/bin/Debug/net48/EfrService.exe "$port" >"${TMPDIR:-/tmp}/efr-$port.log" 2>&1 &
  efr=$!
  trap 'kill $efr 2>/dev/null' EXIT
  sleep 1
fi
mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe --efr "127.0.0.1:$port" "$@"
