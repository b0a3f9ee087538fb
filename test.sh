#!/usr/bin/env bash
# Builds the program and the tests, then runs every test under Mono (with a virtual display when
# there is none). The start tests run Program.Main, which leaves process-wide WinForms state, so
# they get a process of their own; arguments (xunit.console filters) run one pass instead.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/BillingApp.Tests/BillingApp.Tests.csproj -nologo -v q
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
run=(mono "$runner" tests/BillingApp.Tests/bin/Debug/net48/BillingApp.Tests.dll -noshadow)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
log=$(mktemp)
status=0
if [ $# -gt 0 ]; then
  "${run[@]}" "$@" | tee "$log" || status=$?
else
  "${run[@]}" -noclass BillingApp.Tests.StartTests | tee "$log" || status=$?
  "${run[@]}" -class BillingApp.Tests.StartTests | tee -a "$log" || status=$?
fi
# The runner's totals as one plain line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  awk '{ t += $1; e += $2; f += $3; s += $4 } END { print "tests: " t - e - f - s " passed, " e + f " failed, " s " skipped" }'
exit $status
