#!/usr/bin/env bash
# Builds the program and runs its tests under Xvfb, with the stand-in operator lookup server
# and a personal folder and settings folder of their own.
set -eu
cd "$(dirname "$0")"
dotnet build tests
dom=$(mktemp -d)
trap 'rm -rf "$dom"' EXIT
HOME="$dom" MONO_REGISTRY_PATH="$dom/registry" MONO_IOMAP=all \
	stubs/sieci/z-serwerem.sh xvfb-run -a dotnet test --no-build tests
