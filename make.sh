#!/usr/bin/env bash
# Installs what is missing, builds both programs and the stand-ins, then runs the tests:  ./make.sh
set -euo pipefail
cd "$(dirname "$0")"
dpkg -s mono-devel libgdiplus xvfb xauth >/dev/null 2>&1 ||
  { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libgdiplus xvfb xauth; }
[ -x tools/pwsh/pwsh ] || dotnet tool install --tool-path tools/pwsh PowerShell --version 7.6.10
(cd stubs/helper && npm ci --no-audit --no-fund)
dotnet build build/Setup
gcc -shared -fPIC -O2 -Wall -o out/user32.dll stubs/winapi.c
cp out/user32.dll out/kernel32.dll
dotnet build tests
# The tests, and the programs that they start, get a temporary HOME.
export DOTNET_CLI_HOME="$HOME" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
HOME=$(mktemp -d) ./start.sh dotnet test tests --no-build "$@"
