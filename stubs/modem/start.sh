#!/usr/bin/env bash
# Starts the GSM modem stand-in (a device: three USB modems, one per SIM, see modem.py) in the
# background and prints its ports, the LD_PRELOAD the mono process needs and how to stop it.
# First builds ptyserial.so (the preload library that lets Mono's SerialPort open a pty).
#   start.sh [RUN_FOLDER] [FIRST_NUMBER] [BASE]   defaults: /tmp/modem-standin 0 /dev/ttyUSB
#   start.sh build                                only builds ptyserial.so
# State (balances, PINs, inbox, sent SMS): RUN_FOLDER/state.json; log: RUN_FOLDER/modem.log.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
lib="$here/ptyserial.so"
if [ ! -f "$lib" ] || [ "$here/ptyserial.c" -nt "$lib" ]; then
  gcc -shared -fPIC -O2 -o "$lib" "$here/ptyserial.c" -ldl
fi
[ "${1:-}" = build ] && exit 0

run="${1:-/tmp/modem-standin}"
mkdir -p "$run"
: > "$run/modem.log"
nohup python3 "$here/modem.py" --state "$run/state.json" --first "${2:-0}" --base "${3:-/dev/ttyUSB}" > "$run/modem.log" 2>&1 &
pid=$!
for _ in $(seq 50); do
  grep -q '^ready$' "$run/modem.log" && break
  kill -0 "$pid" 2>/dev/null || { cat "$run/modem.log"; exit 1; }
  sleep 0.1
done
grep -v '^ready$' "$run/modem.log"
echo "LD_PRELOAD=$lib"
echo "state: $run/state.json"
echo "stop: kill $pid"
