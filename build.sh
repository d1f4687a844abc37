#!/usr/bin/env bash
# Installs what a new machine lacks, builds the plug-in with its native stand-ins, the example
# host and the tests, then runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel libgdiplus xvfb xauth"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

dotnet build examples/host/host.csproj
dotnet build tests/sdai_wrap.Tests/sdai_wrap.Tests.csproj

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# -noreset: Xvfb otherwise resets when its last client leaves, and a connection made while it
# resets is refused now and then, which fails every test that opens a form.
xvfb-run -a -s "-noreset -screen 0 1280x1024x24" mono "$runner" tests/sdai_wrap.Tests/bin/Debug/net48/sdai_wrap.Tests.dll -noshadow
