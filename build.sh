#!/usr/bin/env bash
# Builds every part: the C stand-ins in stubs/ with gcc, then all .NET projects in All.slnx.
#   ./build.sh                  build only
#   ./build.sh test             build, then run all tests under Xvfb
#   ./build.sh start HANDLE     build, then start InspireScanCode under Xvfb
#   ./build.sh example NAME     build, then run examples/NAME
set -euo pipefail
cd "$(dirname "$0")"
dotnet build All.slnx -nologo -v quiet
export MONO_IOMAP=all
case "${1:-}" in
  test)
    xvfb-run -a dotnet test tests/Tests.csproj --no-build
    ;;
  start)
    shift
    exec xvfb-run -a mono 002_InspireScanCode/bin/Debug/net48/InspireScanCode.exe "$@"
    ;;
  example)
    exec mono "examples/$2/bin/Debug/net48/$2.exe"
    ;;
esac
