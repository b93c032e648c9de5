#!/bin/bash
# Builds everything and runs the tests on this machine: the stand-ins installed, an X display of
# its own (Xvfb) for the program runs and the idle-time stand-in, then dotnet test.
set -u
cd "$(dirname "$0")/.."
bash stubs/install.sh || exit 1
for n in 99 98 97 96 95 94; do [ -e "/tmp/.X11-unix/X$n" ] || break; done
Xvfb ":$n" -noreset -screen 0 1600x1000x24 >/dev/null 2>&1 &
xvfb=$!
export DISPLAY=":$n"
log=$(mktemp)
# Into a file, so that nothing the tests started can hold the caller's output open.
dotnet test EzanVakti.slnx > "$log" 2>&1
rc=$?
kill "$xvfb" 2>/dev/null
cat "$log"
summary=$(grep -E '^(Passed|Failed)!' "$log" | tail -n 1)
passed=$(grep -oP 'Passed:\s+\K\d+' <<<"$summary")
failed=$(grep -oP 'Failed:\s+\K\d+' <<<"$summary")
[ -n "$passed" ] && echo "${passed} passed, ${failed:-0} failed"
exit $rc
