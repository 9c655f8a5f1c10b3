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
# Reflector's controls need an X display. A zone away from UTC shows local and UTC times mixed up.
TZ=Asia/Tokyo xvfb-run -a mono \
  "${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" \
  tests/bin/Debug/net48/Utilities.Tests.dll --noresult
