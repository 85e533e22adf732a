#!/usr/bin/env bash
# Builds all four parts and the stand-ins, then runs every test; exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Mirinor.slnx -nologo
# Some tests reach the stand-in server; as root this starts it unless it runs.
if [ "$(id -u)" = 0 ]; then bash stubs/server/setup; fi
# The tests get their own home, registry and window table, so they never touch the user's.
run=$(mktemp -d /tmp/mirinor-tests.XXXXXX)
trap 'rm -rf "$run"' EXIT
mkdir -p "$run/home" "$run/machine" "$run/windows"
NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_HOME="$HOME" HOME="$run/home" \
  MONO_REGISTRY_PATH="$run/machine" MIRINOR_WIN32_WINDOWS="$run/windows" \
  dotnet test Mirinor.slnx --no-build -nologo
