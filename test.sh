#!/usr/bin/env bash
# Builds the simulator and its tests, then runs the tests under Mono. Installs Mono first when it
# is missing. Fails when a test fails or when no test ran.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null
fi
dotnet build tests -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
status=0
mono "$runner" tests/bin/Release/net48/MultiskanFCSimulator.Tests.dll | tee "$log" || status=$?
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" || true)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
echo "$((${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${errors:-0} + ${failed:-0})) failed, ${skipped:-0} skipped"
if [ "${total:-0}" -eq 0 ]; then
	echo "no test ran" >&2
	exit 1
fi
exit "$status"
