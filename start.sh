#!/usr/bin/env bash
# Starts the program with its stand-ins (built by `bash test.sh`) in a network namespace where only
# loopback exists: the board stand-in on UDP 5555 and on /tmp/ttyBoard, the USB-CAN adapter
# stand-in with stubs/ControlCAN/frames.txt, and the program, whose serial port is /tmp/ttyHost.
# Options are passed on to the board stand-in (e.g. --fail-write). Needs DISPLAY.
set -eu
cd "$(dirname "$0")"
export REPO="$PWD"
exec unshare -n sh -c '
    ip link set lo up
    socat pty,raw,echo=0,link=/tmp/ttyBoard pty,raw,echo=0,link=/tmp/ttyHost &
    link=$!
    sleep 1
    mono "$REPO/stubs/BmsBoard/bin/Release/net48/BmsBoard.exe" "$REPO/stubs/BmsBoard/battery.txt" \
        --serial /tmp/ttyBoard --image /tmp/bmsboard-image.bin "$@" > /tmp/bmsboard.log 2>&1 &
    board=$!
    LD_LIBRARY_PATH="$REPO/stubs/ControlCAN" CONTROLCAN_FRAMES="$REPO/stubs/ControlCAN/frames.txt" \
        LD_PRELOAD="$REPO/stubs/modemlines/libmodemlines.so" \
        mono "$REPO/src/ELLARA/bin/Release/net48/ELLARA.exe"
    kill $board $link' sh "$@"
