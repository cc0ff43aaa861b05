#!/usr/bin/env bash
# Builds both parts, the stand-ins and the tests, then runs all tests inside the
# network-namespace lab (stubs/lab.sh). Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build BRIRENEX.UsbProxy.sln
bash stubs/lab.sh down >/dev/null 2>&1 || true
trap 'bash stubs/lab.sh down' EXIT
bash stubs/lab.sh up
bash stubs/lab.sh exec dotnet test tests/BRIRENEX.UsbProxy.Tests.csproj --no-build
