#!/usr/bin/env bash
# Builds everything (the WinDivert stand-in, then the solution); with "test" also runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
make -s -C stubs/WinDivert
dotnet build MelroZo.WebFilter.sln -c Release
if [ "${1:-}" = "test" ]; then
  dotnet test MelroZo.WebFilter.sln -c Release --no-build --logger "trx" --results-directory TestResults
fi
