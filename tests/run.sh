#!/usr/bin/env bash
# The README's test command: installs what is missing (Debian packages), starts the test domain
# controller, builds everything and runs the tests under Mono; stops the DC it started.
set -euo pipefail
cd "$(dirname "$0")/.."
. stubs/domain-controller/env.sh

bash scripts/install.sh
bash stubs/domain-controller/dc.sh start
trap 'bash stubs/domain-controller/dc.sh stop' EXIT
dotnet test tests/Evledex.ActiveDirectory.Tests "$@"
