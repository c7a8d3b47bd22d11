#!/usr/bin/env bash
# The README's example command: starts the test domain controller when it isn't running, builds
# the example and runs it under Mono against the DC (the DC is left running).
set -euo pipefail
cd "$(dirname "$0")/.."
. stubs/domain-controller/env.sh
bash scripts/install.sh
bash stubs/domain-controller/dc.sh start
dotnet build examples/Example -v q -nologo -clp:ErrorsOnly
mono examples/Example/bin/Debug/net48/Example.exe
