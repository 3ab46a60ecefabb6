#!/usr/bin/env bash
# Builds the program and its tests, runs the tests under Mono and Xvfb with a HOME of their own,
# and ends with the line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/MiviVo.Tests/MiviVo.Tests.csproj -nologo -v q -clp:ErrorsOnly || exit 1
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
home=$(mktemp -d) res=$(mktemp -d)
HOME=$home xvfb-run -a mono "$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/MiviVo.Tests/bin/Debug/net48/MiviVo.Tests.dll -parallel none -noappdomain -xml "$res/r.xml" "$@"
rc=$?
passed=$(grep -o 'passed="[0-9]*"' "$res/r.xml" 2>/dev/null | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$res/r.xml" 2>/dev/null | head -1 | tr -dc 0-9)
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ -n "$passed" ] && [ "${failed:-1}" -eq 0 ]
