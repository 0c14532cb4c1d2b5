#!/usr/bin/env bash
# Starts QuietGuard under Mono with its stand-ins: builds, lays out out/install, starts the management cloud
# stand-in on 127.0.0.1:${PORT:-8765} serving a signed v1.2.0 release, points the installation at it, prints a
# registration code, then runs QuietGuard.exe (arguments are passed on) until it exits.
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-8765}
./build.sh
mono out/setup/QuietGuard-Setup.exe layout out/build out/install
mono out/setup/QuietGuard-Setup.exe release 1.2.0 out/releases
python3 stubs/server.py --port "$port" --releases out/releases &
server=$!
trap 'kill $server' EXIT
until curl -s "http://127.0.0.1:$port/console/devices" >/dev/null; do sleep 0.2; done
echo "{\"origin\":\"http://127.0.0.1:$port\"}" | (cd out/install && mono QuietGuard.exe --configure-cloud)
curl -s -X POST -d '{"account":"technician@example.com"}' "http://127.0.0.1:$port/console/codes" |
  python3 -c 'import json, sys; print("registration code:", json.load(sys.stdin)["code"])'
cd out/install
LD_PRELOAD="$PWD/libqgwin32.so" MONO_IOMAP=all mono QuietGuard.exe "$@"
