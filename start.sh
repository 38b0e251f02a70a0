#!/usr/bin/env bash
# Builds if needed and starts WelvaTra with the stand-ins of stubs/. WELVATRA_WIFI names the
# input file of adapters and access points (stubs/wifi.txt when unset).
set -e
cd "$(dirname "$0")"
bash build.sh
. stubs/hosts.sh
export WELVATRA_WIFI="${WELVATRA_WIFI:-$PWD/stubs/wifi.txt}"
exe=src/WelvaTra/bin/Debug/net48/WelvaTra.exe
if [ -n "${DISPLAY:-}" ]; then mono "$exe"; else xvfb-run -a mono "$exe"; fi
