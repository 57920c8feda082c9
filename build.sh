#!/usr/bin/env bash
# Builds every part and stand-in, then runs all tests under Mono and Xvfb.
set -uo pipefail
cd "$(dirname "$0")"
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools || exit 1
dotnet build WindowsTools.slnx -nologo -v q || exit 1
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a mono "$runner" out/Tests.dll -parallel none 2>&1 | tee out/test.log
rc=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' out/test.log |
    awk '{ t += $1; f += $2 + $3 } END { printf "%d passed, %d failed\n", t - f, f }'
exit $rc
