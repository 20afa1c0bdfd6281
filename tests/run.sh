#!/usr/bin/env bash
# Builds the program and runs all tests against the stand-ins (README: "Tests").
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup.sh
bash stubs/start.sh
export PATH="$PATH:$HOME/.dotnet/tools" MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/LanneDor.Tests.csproj
