#!/usr/bin/env bash
# The start command: builds, serves the firmware server's files (stubs/server) on 127.0.0.1:8000,
# plugs the device stand-in in at /dev/ttyUSB0 with the options given, and runs the player.
set -e
cd "$(dirname "$0")/.."
python3 -m http.server 8000 --bind 127.0.0.1 --directory stubs/server >/dev/null 2>&1 &
server=$!
python3 stubs/device.py /dev/ttyUSB0 "$@" >&2 &
device=$!
trap 'kill $server $device 2>/dev/null' EXIT
dotnet build stubs/Player -v q -nologo >&2
echo "device stand-in: pid $device (kill $device unplugs it; python3 stubs/device.py /dev/ttyUSB0 plugs it in)"
export FW_INFO_URL=http://127.0.0.1:8000/info/fw_info.json DB_INFO_URL=http://127.0.0.1:8000/info/db_info.json
stubs/ports.sh dotnet stubs/Player/bin/Debug/net10.0/Player.dll
