#!/usr/bin/env bash
# Builds everything, starts the stand-ins that the tests need (the directory, a virtual display for the forms),
# and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
set -a; . stubs/standin.env; set +a
bash stubs/ldap/start.sh
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$(mktemp -d)"
dotnet build tests/WelsaTia.Tests -nologo -v q
if [ -n "${DISPLAY:-}" ]; then
  dotnet test tests/WelsaTia.Tests --no-build -nologo
else
  xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/WelsaTia.Tests --no-build -nologo
fi
