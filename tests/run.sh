#!/usr/bin/env bash
# Builds the program and its tests, installs the content folder, runs every test under Xvfb with
# the storage and database in a temporary folder, and prints "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")/.."
dotnet build tests/SignageWin.Tests -v q -nologo || exit 1
content="/usr/share/Lorvolin/Content Management Software"
mkdir -p "$content/Initial/setup" && cp -r content/. "$content/" || exit 1
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
XDG_CONFIG_HOME="$home" MONO_IOMAP=all timeout 2400 xvfb-run -a mono "$runner" tests/SignageWin.Tests/bin/Debug/net48/SignageWin.Tests.dll -noshadow "$@" | tee "$home/out.txt"
rc=$?
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$home/out.txt" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $rc
