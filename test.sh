#!/usr/bin/env bash
# Builds everything, starts the stand-ins that the tests need, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/standin.env
bash stubs/ldap/start.sh
make -s -C stubs/netapi32
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$(mktemp -d)"
dotnet build tests/WelsaTia.Tests -nologo -v q
dotnet test tests/WelsaTia.Tests --no-build -nologo
