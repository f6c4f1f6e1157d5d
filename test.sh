#!/usr/bin/env bash
# Builds everything, starts the stand-ins that the tests need, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/standin.env
bash stubs/ldap/start.sh
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &
  trap 'kill $! 2>/dev/null' EXIT
  export DISPLAY=:99
fi
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$(mktemp -d)"
dotnet build tests/WelsaTia.Tests -nologo -v q
dotnet test tests/WelsaTia.Tests --no-build -nologo
