#!/usr/bin/env bash
# Builds the serial line's stand-in (stubs/serial/ttyshim.c) and runs the tests with it preloaded.
set -euo pipefail
cd "$(dirname "$0")"
cc -shared -fPIC -o stubs/serial/ttyshim.so stubs/serial/ttyshim.c -ldl
LD_PRELOAD="$PWD/stubs/serial/ttyshim.so" dotnet test
