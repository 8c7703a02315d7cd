#!/usr/bin/env bash
# Builds everything and runs the tests against the stand-ins in stubs/: bash test.sh
# The start window has a test process of its own; the last pass rebuilds the program as the subscription (technician) edition for its own tests.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
profile=$(mktemp -d)
export XDG_DATA_HOME="$profile"
xvfb-run -a dotnet test tests/MiUsbFix.Tests --filter "Category!=technician&Category!=window"
xvfb-run -a dotnet test tests/MiUsbFix.Tests --no-build --filter "Category=window"
xvfb-run -a dotnet test tests/MiUsbFix.Tests -p:UpdateChannel=technician --filter "Category=technician"
