#!/usr/bin/env bash
# The tests: one a job of the program, then the branches that the jobs rest on. Each runs the built
# program as the operator does, on the display DISPLAY names, against the serial stand-in of stubs/,
# presses the dialog buttons with xdotool (Return: OK or Retry, Escape: Cancel) and checks the log,
# what the stand-in received and the exit code. The README says how to run it.
set -u
repo=$(cd "$(dirname "$0")/.." && pwd)
bin=$repo/src/bin/Release/net48
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
REQUEST="43 41 4C 2D 45 4E 44 03 20 1B 80"
EXITS="*** ROI Calibration uart control program EXITS ***"

fail() { echo "  $*"; return 1; }

# run_program NAME COMMAND...: starts a run in the folder $work/NAME, in a process group of its own
run_program() {
    export RUN_DIR=$work/$1; shift
    mkdir -p "$RUN_DIR"
    log=$RUN_DIR/roi_log_file.txt
    (cd "$RUN_DIR" && exec setsid "$@" > stdout 2>&1) &
    pid=$!
    echo "$pid" >> "$work/runs"
}

# start_with_stand_in NAME [ANSWER_HEX ...]: the start command of the README
start_with_stand_in() { local name=$1; shift; run_program "$name" bash "$repo/stubs/start.sh" "$@"; }

# press KEY [TEXT]: once the log holds TEXT and a box of the program is up, presses KEY in it
press() {
    local tries=0
    while [ -n "${2:-}" ] && ! grep -qF -- "$2" "$log" 2>/dev/null; do
        [ $((tries += 1)) -lt 750 ] || fail "never logged: $2" || return 1
        sleep 0.2
    done
    timeout 60 xdotool search --sync --onlyvisible --name "Adok ROI Calibration" > /dev/null || fail "no box before $1" || return 1
    sleep 0.5
    xdotool key "$1"
}

# finish: the exit code of the run, once it has ended by itself within 30 s
finish() {
    for _ in $(seq 150); do kill -0 "$pid" 2> /dev/null || break; sleep 0.2; done
    kill -- -"$pid" 2> /dev/null
    wait "$pid"
}

# events: the log's texts without their stamps
events() { sed 's/^\[[^]]*\] //' "$log" | grep -v '^$'; }

# config_case NAME SED_EXPRESSION TEXT: the built program in a folder of its own with its config
# edited; the error box logs TEXT, and OK ends the program with exit code 0
config_case() {
    mkdir -p "$work/$1"
    cp "$bin"/*.{exe,config,dll} "$work/$1"/
    sed -i "$2" "$work/$1/ROICalibrationV3.exe.config"
    run_program "$1" mono ROICalibrationV3.exe
    press Return "$3"
    finish || fail "exit code $?"
    [ "$(events | tail -1)" = "$EXITS" ] || fail "$1: no exit logged"
}

test_1_start_and_config_check() {
    config_case missing_key '/serialPortNameCongatec/d' 'Could not find application configuration file "serialPortNameCongatec" key'
    config_case not_com 's/value="COM3"/value="TTY3"/' 'content is invalid: it must start with "COM"'
    config_case port_absent 's/value="COM3"/value="COM9"/' 'Error when trying to open the Serial Port COM9'
    [ "$(grep -c 'to open the serial port COM9 failed' "$log")" = 3 ] || fail "not 3 tries to open COM9"
}

test_2_operator_cancel() {
    start_with_stand_in cancel 4F4B03302800
    press Escape
    finish || fail "exit code $?"
    [ "$(events | tail -1)" = "$EXITS" ] || fail "no exit logged"
    [ -f "$RUN_DIR/received.txt" ] && [ ! -s "$RUN_DIR/received.txt" ] || fail "sent: $(cat "$RUN_DIR/received.txt")"
}

# with the log job: the stamps, the blank line before the start and the text on standard output
test_3_calibration_success_and_log() {
    start_with_stand_in success 4F4B03302800
    press Return
    press Return "AdokVision indicated that the calibration SUCCEEDED"
    finish || fail "exit code $?"
    [ "$(cat "$RUN_DIR/received.txt")" = "$REQUEST" ] || fail "received: $(cat "$RUN_DIR/received.txt")"
    [ "$(events)" = "$(printf '%s\n' "*** ROI Calibration uart control program starts ***" \
        "AdokVision indicated that the calibration SUCCEEDED" "$EXITS")" ] || fail "log: $(cat "$log")"
    [ "$(head -1 "$log")" = "" ] || fail "no blank line before the start"
    ! grep -vE '^(\[[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3} \(GMT\)\] .+)?$' "$log" || fail "lines without a stamp"
    grep -qxF "AdokVision indicated that the calibration SUCCEEDED" "$RUN_DIR/stdout" || fail "not on standard output"
}

test_4_answer_faults_and_retry() {
    local errors=('AdokVision: the answer does not start with "OK"'
        'AdokVision: the answer announced an unexpected length. The expected length to be announced is 3 (we received 4)'
        'AdokVision: the answer command byte is invalid : it should be either 0x30 or 0x31 or 0x32 (we received 51)'
        'AdokVision: the answer CRC16 is incorrect'
        'AdokVision: AdokVision indicated that the calibration FAILED'
        'AdokVision: AdokVision indicated that it received an incorrect CRC'
        'AdokVision: the timeout is OVER; AdokVision failed to answer')
    start_with_stand_in faults 4E4B03302800 4F4B04302800 4F4B03332800 4F4B03302801 4F4B03312B83 \
        4F4B0332AB81 4F4B0330280000 4F4B03302800
    press Return
    for error in "${errors[@]}"; do press Return "$error"; done
    press Return "AdokVision indicated that the calibration SUCCEEDED"
    finish || fail "exit code $?"
    [ "$(events | sed -n '2,8p')" = "$(printf '%s\n' "${errors[@]}")" ] || fail "log: $(cat "$log")"
    [ "$(events | tail -1)" = "$EXITS" ] || fail "no exit logged"
    [ "$(grep -cxF "$REQUEST" "$RUN_DIR/received.txt")" = 8 ] && [ "$(wc -l < "$RUN_DIR/received.txt")" = 8 ] \
        || fail "received: $(cat "$RUN_DIR/received.txt")"
}

test_4_no_answer_timeout_then_cancel() {
    start_with_stand_in no_answer
    press Return
    local started=$SECONDS
    press Escape "AdokVision: the timeout is OVER; AdokVision failed to answer"
    [ $((SECONDS - started)) -ge 90 ] || fail "timeout after $((SECONDS - started)) s"
    finish || fail "exit code $?"
    [ "$(events | tail -1)" = "$EXITS" ] || fail "no exit logged"
}

dotnet build "$repo/src" -c Release -nologo -v q > "$work/build.txt" || { cat "$work/build.txt"; echo "0 passed, 1 failed"; exit 1; }
passed=0 failed=0
for test in $(declare -F | awk '$3 ~ /^test_/ { print $3 }'); do
    (set -e; "$test")
    status=$?
    for run in $(cat "$work/runs" 2> /dev/null); do kill -- -"$run" 2> /dev/null; done
    rm -f "$work/runs"
    if [ $status = 0 ]; then passed=$((passed + 1)); echo "PASS $test"; else failed=$((failed + 1)); echo "FAIL $test"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
