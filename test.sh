#!/usr/bin/env bash
# Builds the solution and runs its tests inside the run's own network namespace, with the
# stand-ins of stubs/ (see stubs/env.sh); arguments go to dotnet test, e.g. --filter Name.
# The build runs outside, since NuGet is not reachable from inside the namespace.
set -euo pipefail
. "$(dirname "$0")/stubs/env.sh"
dotnet build "$ROOT/Lorvimex.QuickTest.sln" -c Debug
# The print agent's log (AgentLog, under the local application data that Mono takes from
# XDG_DATA_HOME) goes to the run's folder, not the user's.
XDG_DATA_HOME=$RUN_DIR/data ip netns exec qt-app dotnet test "$ROOT/Lorvimex.QuickTest.sln" -c Debug --no-build "$@"
