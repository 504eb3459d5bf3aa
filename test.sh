#!/usr/bin/env bash
# Builds every program and the tests, then runs the tests under Mono on a virtual display.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build VisTool.slnx -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd bin/Debug
export MONO_IOMAP=all
set +e
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" VisTool.Tests.dll -noshadow | tee /tmp/vistool-tests.log
rc=${PIPESTATUS[0]}
# The plain closing line: the runner's own summary gives the counts.
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/vistool-tests.log | tail -1 |
  awk -F'[:,] *' '{ printf "%d passed, %d failed, %d skipped\n", $2-$4-$6-$8, $4+$6, $8 }'
exit $rc
