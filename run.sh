#!/usr/bin/env bash
# Starts the program: the simulated PelsaDex unit and the web services in the background, then
# the phone, which starts the app and takes commands at its prompt. Commands for the unit go
# into the pipe phone-data/unit.in (see README).
set -euo pipefail
cd "$(dirname "$0")"
export PELSADEX_PORT="${PELSADEX_PORT:-47100}"
export WEBSERVICES_PORT="${WEBSERVICES_PORT:-5080}"
export MAP_SERVICES_URL="${MAP_SERVICES_URL:-http://127.0.0.1:$WEBSERVICES_PORT}"
export PHONE_DATA="${PHONE_DATA:-$PWD/phone-data}"
mkdir -p "$PHONE_DATA"
dotnet build CydaNex.sln -v q -nologo
unit_in="$PHONE_DATA/unit.in"
rm -f "$unit_in"; mkfifo "$unit_in"
exec 3<>"$unit_in"
dotnet stubs/PelsaDexDevice/bin/Debug/net10.0/PelsaDexDevice.dll "${1:-stubs/PelsaDexDevice/sample-data.json}" <&3 > "$PHONE_DATA/unit.log" 2>&1 &
unit=$!
dotnet stubs/WebServices/bin/Debug/net10.0/WebServices.dll --urls "http://127.0.0.1:$WEBSERVICES_PORT" > "$PHONE_DATA/webservices.log" 2>&1 &
web=$!
trap 'kill $unit $web 2>/dev/null' EXIT
sleep 2
dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll
