#!/bin/bash
# Builds every project of HWTC.sln and runs the tests under Mono. Needs the dotnet SDK, mono,
# socat, gcc and xvfb-run (see .ci/run). The device stand-in talks over pseudo-terminals, which
# Mono's SerialPort opens only with the ptymodem shim preloaded.
set -e
cd "$(dirname "$0")/.."
dotnet build HWTC.sln
gcc -shared -fPIC -O2 -o stubs/ptymodem/libptymodem.so stubs/ptymodem/ptymodem.c -ldl
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
LD_PRELOAD="$PWD/stubs/ptymodem/libptymodem.so" xvfb-run -a \
    mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/HWTCTests/bin/Debug/net48/HWTCTests.dll -parallel none "$@"
