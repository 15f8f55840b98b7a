#!/usr/bin/env bash
# Builds the program and its tests, installs the content folder, then runs each test class in its
# own run (a fresh program start, database and storage in a temporary folder) under Xvfb, and
# prints "N passed, N failed". Arguments name test classes to leave out.
set -o pipefail
cd "$(dirname "$0")/.."
dotnet build tests/SignageWin.Tests -v q -nologo || exit 1
content="/usr/share/Lorvolin/Content Management Software"
mkdir -p "$content/Initial/setup" && cp -r content/. "$content/" || exit 1
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
passed=0; failed=0; rc=0
for f in tests/SignageWin.Tests/*Tests.cs; do
  class=$(basename "$f" .cs)
  case " $* " in *" $class "*) continue;; esac
  home=$(mktemp -d)
  HOME="$home" XDG_CONFIG_HOME="$home" MONO_IOMAP=all timeout 900 xvfb-run -a mono "$runner" tests/SignageWin.Tests/bin/Debug/net48/SignageWin.Tests.dll -noshadow -class "SignageWin.Tests.$class" | tee "$home/out.txt" || rc=1
  summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$home/out.txt" | tail -1)
  [ -n "$summary" ] || { failed=$((failed + 1)); rc=1; continue; }
  t=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary"); fl=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
  e=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary"); s=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
  passed=$((passed + t - fl - s)); failed=$((failed + fl + e))
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && exit $rc || exit 1
