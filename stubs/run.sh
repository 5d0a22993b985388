#!/usr/bin/env bash
# Builds and runs the agent here, under Mono, with the stand-ins of stubs/:
#   bash stubs/run.sh test    installs what is needed, builds and runs the tests
#   bash stubs/run.sh start   starts the backend stand-in, the printer listener and the agent
# It uses $DISPLAY, or starts Xvfb when none is set.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
bash stubs/setup.sh
export LD_LIBRARY_PATH="$root/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -nolisten tcp >/dev/null 2>&1 &
    pids+=($!)
    export DISPLAY=:99
fi

dotnet build stubs/Backend
dotnet run --no-build --project stubs/Backend --urls http://localhost:5001 &
pids+=($!)
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/5001) 2>/dev/null && break; sleep 0.2; done

case "${1:-}" in
    test)
        cancel -a || true
        dotnet test tests
        ;;
    start)
        python3 stubs/printer_listener.py &
        pids+=($!)
        dotnet build src
        mono src/bin/Debug/net48/PrinterAgent.exe
        ;;
    *)
        echo "usage: $0 test|start" >&2
        exit 2
        ;;
esac
