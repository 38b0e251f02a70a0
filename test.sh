#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, inside Xvfb.
set -e
cd "$(dirname "$0")"
bash build.sh
. stubs/hosts.sh
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/WelvaTra.Tests/bin/Debug/net48/WelvaTra.Tests.dll
