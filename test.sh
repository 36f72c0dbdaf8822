#!/usr/bin/env bash
# Builds everything, starts the project's MapServer, runs all tests under Mono and stops MapServer.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MapProviderOgc.sln
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
server/mapserver.sh start
trap 'server/mapserver.sh stop' EXIT
log=$(mktemp)
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/MapProviderOgc.Tests/bin/Debug/net48/MapProviderOgc.Tests.dll | tee "$log" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  { read -r total errors failed skipped; echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
rm -f "$log"
exit $status
