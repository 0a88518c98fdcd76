#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Launcher.Tests/Launcher.Tests.csproj -v q -nologo
out=tests/Launcher.Tests/bin/Debug/net48
# The runner sits beside the tests, so the launcher's own folder (Application.StartupPath, where
# it looks for Engine.exe) is the test folder.
cp "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"xunit.runner.console/2.9.3/tools/net472/* "$out/"
# no-gdb-backtrace: after a native crash Mono neither attaches gdb nor dumps the threads, either of
# which can hang; its own crash handler still can, so a run is killed after 15 minutes (one takes 2 to 4).
export MONO_IOMAP=all MONO_DEBUG=no-gdb-backtrace
cd "$out"
log="$(mktemp)"
# A fresh home keeps the tests' registry, session file and settings apart from the user's.
run() { HOME="$(mktemp -d)" xvfb-run -a -s "-screen 0 1400x900x24" timeout -s KILL 900 mono xunit.console.exe Launcher.Tests.dll -parallel none -noshadow -appdomains denied "$@" | tee "$log"; }
status=0
run "$@" || status=$?
# Now and then libgdiplus or fontconfig under Mono frees memory twice and the runner dies of the
# signal before its summary (status above 128; 137 when killed); such a run is made once more.
# A failed test ends with 1.
if [ "$status" -gt 128 ]; then
  echo "The test runner ended by a signal (status $status); running the tests once more."
  status=0
  run "$@" || status=$?
fi
# The closing line in the plain "N passed, N failed" form.
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$log" | tail -1 |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
exit $status
