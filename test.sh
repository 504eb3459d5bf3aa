#!/usr/bin/env bash
# Builds every program and the tests, then runs the tests under Mono on a virtual display.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build VisTool.slnx -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd bin/Debug
export MONO_IOMAP=all
# A home of the run's own: the console's registry and the file dialog's remembered folder
# (~/.mono) start empty, whatever earlier runs left there.
export HOME=$(mktemp -d)
set +e
log=$(mktemp)
# One AppDomain for both test assemblies: Mono crashes when the runner opens a second one.
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" VisTool.Tests.dll uVisStudio.Tests.dll -noshadow -noappdomain | tee "$log"
rc=${PIPESTATUS[0]}
# The plain closing line: the runner's own summary gives the counts.
grep -o 'Total: *[0-9]*, Errors: *[0-9]*, Failed: *[0-9]*, Skipped: *[0-9]*' "$log" |
  awk -F'[:,] *' '{ t += $2; e += $4; f += $6; s += $8 }
    END { printf "%d passed, %d failed, %d skipped\n", t-e-f-s, e+f, s }'
exit $rc
