#!/bin/sh
# Builds every part (with the stand-ins under stubs/) and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/FenneNex.Tests.csproj -v q -nologo
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/FenneNex.Tests.dll -noshadow | tee tests/last-run.txt
# The runner's summary as one plain closing line.
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:" || $i == "Errors:") f += $(i+1) } }
     END { print "tests: " t - f " passed, " f " failed"; exit (t > 0 && f == 0) ? 0 : 1 }' tests/last-run.txt
