#!/usr/bin/env bash
# Start command: builds what is missing of the program (Release), starts the device and
# activation server stand-ins (stubs/), runs the program under Mono (Xvfb only when no display is
# set) and stops the stand-ins when it exits. Arguments are passed to the program.
# LSM_STANDINS names the devices file (default: stubs/devices.conf).
set -u
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
OUT="$ROOT/src/bin/Release/net48"
export LSM_STANDINS="$(realpath "${LSM_STANDINS:-$ROOT/stubs/devices.conf}")"

dotnet build "$ROOT/src/LSManagementTool.csproj" -c Release -nologo -v q > /dev/null || {
    echo "run.sh: the build failed; run: dotnet build src/LSManagementTool.csproj -c Release" >&2; exit 1; }

LOGS="$(mktemp -d)"
PIDS=()
APP=
cleanup() {
    # the program runs in its own process group (set -m): stop it with its Xvfb if still running
    [ -n "$APP" ] && kill -- -"$APP" 2>/dev/null
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null; done
    wait 2>/dev/null
    rm -rf "$LOGS"
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

# start NAME COMMAND...: runs a stand-in and waits until it prints "ready"
start() {
    local name="$1"; shift
    "$@" > "$LOGS/$name.out" 2> "$LOGS/$name.err" &
    local pid=$!
    PIDS+=("$pid")
    for _ in $(seq 100); do
        grep -q '^ready' "$LOGS/$name.out" && return 0
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.1
    done
    echo "run.sh: the $name stand-in did not start:" >&2
    cat "$LOGS/$name.err" >&2
    exit 1
}
# a second start while one runs finds the stand-ins up and leaves them to the first
if ! (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null; then
    start devices python3 "$ROOT/stubs/devices.py" "$LSM_STANDINS"
    start server python3 "$ROOT/stubs/server.py" 18080 "$ROOT/stubs/activated.conf"
fi

cd "$OUT" || exit 1
XVFB=()
[ -z "${DISPLAY:-}" ] && XVFB=(xvfb-run -a)
set -m
# through the launcher copy named after the program (see stubs/StandIns.targets)
MONO_IOMAP=all "${XVFB[@]}" ./LSManagementTool LSManagementTool.exe "$@" &
APP=$!
wait "$APP"
STATUS=$?
APP=
exit "$STATUS"
