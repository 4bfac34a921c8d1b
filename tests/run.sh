#!/usr/bin/env bash
# Builds the program and its tests and runs them under Mono in Xvfb, with a fresh home, settings
# and documents folder (the tests write there).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/IxraNo.Tests -nologo -v q
home=$(mktemp -d)
HOME="$home" XDG_CONFIG_HOME="$home/.config" XDG_RUNTIME_DIR="$home" MONO_IOMAP=all \
    xvfb-run -a dotnet test tests/IxraNo.Tests --no-build -nologo "$@"
