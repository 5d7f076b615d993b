#!/usr/bin/env bash
# Builds both programs and the tests, then runs the tests under Mono. The modem stand-in's
# ports are pseudo-terminals, which Mono's SerialPort opens only with stubs/modem/ptyserial.so
# preloaded. Needs a display (xvfb-run, see the README).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/modem/start.sh build
dotnet build RechargeMobile.slnx -nologo
LD_PRELOAD="$PWD/stubs/modem/ptyserial.so" dotnet test RechargeMobile.slnx --no-build "$@"
