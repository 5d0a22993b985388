#!/usr/bin/env bash
# Sets up what the agent needs here in place of Windows: the Debian packages (Mono, Xvfb, CUPS), the
# stand-ins for winspool.drv and user32.dll (stubs/bin), the CUPS scheduler and three queues:
# Mutfak and Bar, raw thermal printers on 127.0.0.1:9100 and :9101 (stubs/printer_listener.py),
# and PDF, a virtual printer whose port is a file: URI.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete xvfb libgdiplus cups libcups2-dev gcc)
if ! dpkg -s "${packages[@]}" >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${packages[@]}"
fi

mkdir -p bin
gcc -shared -fPIC -Wall -O2 -o bin/libwinspool.drv.so winspool.c -lcups
gcc -shared -fPIC -Wall -O2 -o bin/libuser32.so user32.c

if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd
    for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi

add_queue() {
    lpstat -p "$1" >/dev/null 2>&1 || lpadmin -p "$1" -E -v "$2"
}
add_queue Mutfak socket://127.0.0.1:9100
add_queue Bar socket://127.0.0.1:9101
add_queue PDF file:///dev/null
