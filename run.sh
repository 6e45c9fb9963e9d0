#!/usr/bin/env bash
# Builds FlowVision and runs it, or its tests, with the stand-ins from stubs/.
#   ./run.sh test    build and run the tests
#   ./run.sh start   start the meter stand-ins (COM3: ids 1 and 2, COM4: id 1) and the program
set -e
root=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$root/stubs/ttyshim.so" "$root/stubs/ttyshim.c" -ldl
export LD_PRELOAD="$root/stubs/ttyshim.so"
export PATH="$root/stubs/bin:$HOME/.dotnet/tools:$PATH"
case "$1" in
test)
    if [ -n "$DISPLAY" ]; then
        dotnet test "$root/FlowVision.slnx"
    else
        xvfb-run -a dotnet test "$root/FlowVision.slnx"
    fi
    ;;
start)
    dotnet build "$root/src/FlowVision.csproj" -c Release
    cd "$root/src/bin/Release/net48"
    trap 'kill $(jobs -p) 2>/dev/null' EXIT
    python3 "$root/stubs/meter.py" COM3 1 2 &
    python3 "$root/stubs/meter.py" COM4 1 &
    echo "FlowVision: http://localhost:8001/"
    if [ -n "$DISPLAY" ]; then
        mono FlowVision.exe
    else
        xvfb-run -a -s "-screen 0 1600x1000x24" mono FlowVision.exe
    fi
    ;;
*)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
