#!/usr/bin/env bash
# Builds the program, the stand-in and the tests, then runs every test under Mono, on Xvfb, with the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/GX_Firmware_Upgrade.Tests.csproj
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
LD_LIBRARY_PATH="$PWD/stubs" xvfb-run -a mono "$runner" tests/bin/Debug/net48/GX_Firmware_Upgrade.Tests.dll -noappdomain
