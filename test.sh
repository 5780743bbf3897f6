#!/usr/bin/env bash
# Installs what is missing (Debian packages), builds the program, its stand-ins and its tests, and
# runs the tests under Xvfb in a network namespace where only loopback exists. Ends with the line
# "N passed, N failed".
set -eu
cd "$(dirname "$0")"
need=""
for tool in mono:mono-complete Xvfb:xvfb socat:socat gcc:gcc; do
    command -v "${tool%%:*}" >/dev/null || need="$need ${tool#*:}"
done
if [ -n "$need" ]; then
    apt-get update && apt-get install -y $need
fi
dotnet build tests/ELLARA.Tests -c Release -nologo -v q
dotnet build stubs/BmsBoard -c Release -nologo -v q
gcc -shared -fPIC -O2 -o stubs/ControlCAN/libControlCAN.so stubs/ControlCAN/ControlCAN.c
gcc -shared -fPIC -o stubs/modemlines/libmodemlines.so stubs/modemlines/modemlines.c -ldl

runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
log=$(mktemp)
export RUNNER="$runner" HOME_DIR="$home" REPO="$PWD"
set +e
unshare -n sh -c '
    ip link set lo up
    Xvfb :91 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
    xvfb=$!
    sleep 1
    DISPLAY=:91 HOME="$HOME_DIR" LD_LIBRARY_PATH="$REPO/stubs/ControlCAN" \
        CONTROLCAN_FRAMES="$REPO/stubs/ControlCAN/frames.txt" LD_PRELOAD="$REPO/stubs/modemlines/libmodemlines.so" \
        mono "$RUNNER" "$REPO/tests/ELLARA.Tests/bin/Release/net48/ELLARA.Tests.dll" -noshadow
    rc=$?
    kill $xvfb
    exit $rc' 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
rm -rf "$home"
summary=$(grep -a -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -n 1)
rm -f "$log"
if [ -z "$summary" ]; then
    echo "0 passed, 1 failed"
    exit 1
fi
set -- $(echo "$summary" | tr -dc '0-9 ')
echo "$(($1 - $2 - $3 - $4)) passed, $(($2 + $3)) failed"
exit $rc
