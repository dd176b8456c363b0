#!/usr/bin/env bash
# Builds every part: the C stand-ins in stubs/ with gcc, then all .NET projects in All.slnx.
#   ./build.sh                  build only
#   ./build.sh test             build, then run all tests under Xvfb
#   ./build.sh start HANDLE     build, then start InspireScanCode under Xvfb
#   ./build.sh example NAME     build, then run examples/NAME
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/user32.dll stubs/user32/user32.c
gcc -shared -fPIC -O2 -o stubs/bin/Dll_Camera.dll stubs/Dll_Camera/Dll_Camera.c -lX11 -lpthread
gcc -shared -fPIC -O2 -o stubs/bin/vspdctl.dll stubs/vspdctl/vspdctl.c
dotnet build All.slnx -nologo -v quiet
export MONO_IOMAP=all
case "${1:-}" in
  test)
    # MqttAliBase's tests need an MQTT broker on 127.0.0.1:1883: start one unless one listens.
    if ! (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null; then
      conf=$(mktemp)
      printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' > "$conf"
      /usr/sbin/mosquitto -c "$conf" & broker=$!
      trap 'kill $broker; rm -f "$conf"' EXIT
      sleep 1
    fi
    xvfb-run -a dotnet test tests/Tests.csproj --no-build
    ;;
  start)
    shift
    exec xvfb-run -a mono InspireScanCode/bin/Debug/net48/InspireScanCode.exe "$@"
    ;;
  example)
    exec mono "examples/$2/bin/Debug/net48/$2.exe"
    ;;
esac
