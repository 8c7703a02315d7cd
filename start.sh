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
app=$(realpath "$APP")
VPS_DATA=${VPS_DATA:-$(mktemp -d)}
dotnet stubs/vps/bin/Debug/net10.0/vps.dll "$VPS_DATA" &
vps=$!
xvfb=
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:$((100 + $$ % 100))
  Xvfb "$DISPLAY" -screen 0 1024x768x24 >/dev/null 2>&1 &
  xvfb=$!
fi
trap 'kill $vps $xvfb 2>/dev/null' EXIT
sleep 1
status=0
mono "$app" "$@" || status=$?
# A startup update ends this copy; its worker installs the new build and relaunches it.
while pgrep -f -- "--almerio-apply-update|$app" >/dev/null; do sleep 1; done
exit $status
