#!/usr/bin/env bash
# Builds the library, the stand-ins and the tests, then runs every test under Mono inside a virtual X display.
set -eu
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -c Release -nologo -v quiet
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
xvfb-run -a mono "$runner" tests/bin/Release/net48/DisplayAdapter.Tests.dll -noshadow -xml tests/bin/results.xml "$@"
