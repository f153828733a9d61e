#!/bin/bash
# Builds and runs the tests under Mono (inside Xvfb for the import form; -noreset keeps the
# server up between the xdotool calls and the form) and prints
# "N passed, N failed" from the test results; exits with dotnet test's code.
ROOT="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all LANG=it_IT.UTF-8
"$ROOT/setup.sh" > /dev/null || exit 1
rm -rf "$ROOT/tests/TestResults"
xvfb-run -a -s "-screen 0 1024x768x24 -noreset" dotnet test "$ROOT/tests/LanraTec.Tests/LanraTec.Tests.csproj" --logger "trx;LogFileName=r.trx" --results-directory "$ROOT/tests/TestResults"
rc=$?
c=$(grep -o '<Counters [^>]*>' "$ROOT/tests/TestResults/r.trx" 2>/dev/null)
p=$(echo "$c" | sed -n 's/.* passed="\([0-9]*\)".*/\1/p'); f=$(echo "$c" | sed -n 's/.* failed="\([0-9]*\)".*/\1/p')
echo "${p:-0} passed, ${f:-0} failed"
exit $rc
