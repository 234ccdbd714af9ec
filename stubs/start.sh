#!/usr/bin/env bash
# The start command here, with the serial stand-in (see README): builds the program and the
# stand-in's modem-line library, lays the run folder (RUN_DIR, else run/ in the checkout) with the
# built exe and its config, starts there the stand-in's cable (a socat pty pair, one end linked
# under the config's serialPortNameCongatec) and its vision side (vision.py, given the answers),
# then the program under Mono on the display DISPLAY names. Ends the stand-in when the program ends
# and exits with the program's exit code.
# Usage: bash stubs/start.sh [ANSWER_HEX ...]   e.g. bash stubs/start.sh 4F4B03312B83 4F4B03302800
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
run=$(mkdir -p "${RUN_DIR:-$repo/run}" && cd "${RUN_DIR:-$repo/run}" && pwd)

dotnet build "$repo/src" -c Release -nologo -v q
cp "$repo"/src/bin/Release/net48/*.{exe,config,dll} "$run"/
gcc -shared -fPIC -o "$run/modemlines.so" "$repo/stubs/modemlines.c" -ldl
cd "$run"

port=$(sed -n 's/.*key="serialPortNameCongatec" value="\([^"]*\)".*/\1/p' ROICalibrationV3.exe.config)
rm -f "$port" vision_side
socat pty,link="$port",raw,echo=0 pty,link=vision_side,raw,echo=0 &
cable=$!
trap 'kill $cable ${vision:-} 2>/dev/null; wait' EXIT
until [ -e "$port" ] && [ -e vision_side ]; do sleep 0.1; done
python3 "$repo/stubs/vision.py" vision_side received.txt "$@" &
vision=$!

status=0
LD_PRELOAD="$run/modemlines.so" mono ROICalibrationV3.exe || status=$?
exit $status
