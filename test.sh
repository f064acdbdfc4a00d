#!/usr/bin/env bash
# Builds every project of the solution and runs the tests under Mono; ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build EfstaEs.sln -nologo -v q || exit 1
log=$(mktemp)
dotnet test tests/EfstaEs.Tests.csproj --no-build -nologo 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | grep -oE '[0-9]+' | tail -1)
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | grep -oE '[0-9]+' | tail -1)
echo "${passed:-0} passed, ${failed:-0} failed"
rm -f "$log"
exit $status
