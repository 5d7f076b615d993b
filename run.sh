#!/usr/bin/env bash
# Starts one of the two programs under Mono with the stand-ins of stubs/: the licence server
# (which refuses this workstation, so the program shows the refusal and exits), the three GSM
# modems on /dev/ttyUSB0..2 and the adb phone on PATH. Uses Xvfb when there is no display.
#   ./run.sh modern [--render-screens DIR | --render-ooredoo DIR]
#   ./run.sh classic
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-modern}" in
  modern) exe=src/bin/Debug/net48/RechargeMobile.exe ;;
  classic) exe=classic/bin/Debug/net48/RechargeMobileClassic.exe ;;
  *) echo "usage: $0 modern|classic [args]"; exit 2 ;;
esac
shift || true
dotnet build RechargeMobile.slnx -v q -nologo >/dev/null
python3 stubs/licence-server/licence_server.py >/tmp/licence-server.log 2>&1 &
licence=$!
bash stubs/modem/start.sh /tmp/modem-standin 0 | grep -v '^stop'
trap 'kill $licence $(pgrep -f "stubs/modem/modem.py --state /tmp/modem-standin") 2>/dev/null || true' EXIT
export PATH="$PWD/stubs/adb:$PATH" LD_PRELOAD="$PWD/stubs/modem/ptyserial.so"
if [ -n "${DISPLAY:-}" ]; then mono "$exe" "$@"; else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$exe" "$@"; fi
