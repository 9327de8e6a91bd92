#!/usr/bin/env bash
# Starts LORVIMEX QuickTest here under Mono, inside the run's own network namespace, with the
# stand-ins of stubs/ (see stubs/env.sh); arguments go to the program, e.g. --preview.
set -euo pipefail
. "$(dirname "$0")/stubs/env.sh"
[ -f "$APP_DIR/LORVIMEX-QuickTest.exe" ] || dotnet build "$ROOT/src/EquipmentTest/WinPE/LORVIMEX-QuickTest.csproj" -c Debug
cd "$APP_DIR"
ip netns exec qt-app mono LORVIMEX-QuickTest.exe "$@"
