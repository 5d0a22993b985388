#!/usr/bin/env python3
"""Stand-in for the two thermal printers behind the CUPS queues Mutfak (127.0.0.1:9100) and Bar
(127.0.0.1:9101): every byte that arrives on a port is appended to one file per printer,
DIR/Mutfak.prn and DIR/Bar.prn (DIR: the first argument, else stubs/printed)."""
import os
import socketserver
import sys
import threading

PRINTERS = {9100: "Mutfak", 9101: "Bar"}
OUT = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "printed")


class Printer(socketserver.StreamRequestHandler):
    def handle(self):
        name = PRINTERS[self.server.server_address[1]]
        data = self.rfile.read()
        with open(os.path.join(OUT, name + ".prn"), "ab") as f:
            f.write(data)
        print(f"{name}: {len(data)} byte", flush=True)


socketserver.ThreadingTCPServer.allow_reuse_address = True
os.makedirs(OUT, exist_ok=True)
servers = [socketserver.ThreadingTCPServer(("127.0.0.1", port), Printer) for port in PRINTERS]
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
print(f"Yazıcı dinleyicisi: {', '.join(f'{n} 127.0.0.1:{p}' for p, n in PRINTERS.items())} -> {OUT}", flush=True)
servers[0].serve_forever()
