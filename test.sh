#!/usr/bin/env bash
# Installs what is missing (as root, from Debian's packages), builds, and runs every test under Mono.
# Fails when any test fails.
set -eu
cd "$(dirname "$0")"
if ! dpkg -s mono-devel xvfb xauth > /dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth
fi
dotnet build tests/Utilities.Tests.csproj
# Reflector's controls need an X display; -noreset keeps Xvfb from resetting between clients, when a
# loaded machine's Mono can fail to open it. A zone away from UTC shows local and UTC times mixed up.
TZ=Asia/Tokyo xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono \
  "${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" \
  tests/bin/Debug/net48/Utilities.Tests.dll --noresult
