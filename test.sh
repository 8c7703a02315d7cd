#!/usr/bin/env bash
# Builds everything and runs the tests against the stand-ins in stubs/: bash test.sh
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
profile=$(mktemp -d)
export XDG_DATA_HOME="$profile"
xvfb-run -a dotnet test tests/MiUsbFix.Tests
