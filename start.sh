#!/usr/bin/env bash
# Builds the program where needed and starts it under Mono, with the stand-in operator lookup
# server and the settings in ~/.taryfikator (or the folder that MONO_REGISTRY_PATH names).
set -eu
cd "$(dirname "$0")"
dotnet build src -c Release -nologo -v q
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.taryfikator}"
mkdir -p "$MONO_REGISTRY_PATH"
MONO_IOMAP=all stubs/sieci/z-serwerem.sh mono src/bin/Release/net48/Taryfikator.exe
