#!/usr/bin/env bash
# Starts the program against the stand-ins in stubs/: bash start.sh [ARGUMENTS]
# CHANNEL=technician builds the subscription edition; APP=/path/MiUsbFix.exe runs another build;
# VPS_DATA names the VPS stand-in's data folder (default: a new empty one).
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
if [ -z "${APP:-}" ]; then
  dotnet build -v q -nologo src/MiUsbFix.csproj -p:UpdateChannel="${CHANNEL:-pilot}" >/dev/null
  APP=src/bin/Debug/net48/MiUsbFix.exe
fi
VPS_DATA=${VPS_DATA:-$(mktemp -d)}
dotnet stubs/vps/bin/Debug/net10.0/vps.dll "$VPS_DATA" &
vps=$!
trap 'kill $vps 2>/dev/null' EXIT
sleep 1
status=0
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a mono "$APP" "$@" || status=$?
else
  mono "$APP" "$@" || status=$?
fi
exit $status
