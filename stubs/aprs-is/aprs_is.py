#!/usr/bin/env python3
"""Stand-in for an APRS-IS server (aprsc/javAPRSSrvr), Python 3 standard library only.

Listens on 127.0.0.1:<port> (argument, default 14580; 0 picks a free port, printed as
"listening on 127.0.0.1:<port>"). Each client logs in with "user CALL pass N vers ... [filter ...]";
the server computes the APRS-IS passcode hash of CALL itself and answers
"# logresp CALL verified, server STUB" or "# logresp CALL unverified, server STUB".
Every packet line a verified client sends is printed ("<CALL> line") and relayed to all other
clients; lines from unverified clients are dropped as APRS-IS does. Each line typed on stdin is
sent to every client. Filters are accepted but not applied: every client receives everything.
"""
import socket
import sys
import threading

clients = {}
lock = threading.Lock()


def passcode(call):
    base = call.upper().split('-')[0]
    h = 0x73E2
    for i in range(0, len(base), 2):
        h ^= ord(base[i]) << 8
        if i + 1 < len(base):
            h ^= ord(base[i + 1])
    return h & 0x7FFF


def say(text):
    print(text, flush=True)


def send(conn, line):
    try:
        conn.sendall((line + "\r\n").encode("latin-1", "replace"))
    except OSError:
        pass


def broadcast(line, sender=None):
    with lock:
        targets = [c for c in clients if c is not sender]
    for c in targets:
        send(c, line)


def serve(conn, addr):
    send(conn, "# aprs_is.py stub server")
    f = conn.makefile("r", encoding="latin-1", newline="\n")
    call, verified = "?", False
    try:
        for raw in f:
            line = raw.rstrip("\r\n")
            if not line:
                continue
            if call == "?":
                parts = line.split()
                if len(parts) < 4 or parts[0].lower() != "user" or parts[2].lower() != "pass":
                    send(conn, "# invalid login")
                    continue
                call = parts[1].upper()
                verified = parts[3].lstrip("-").isdigit() and int(parts[3]) == passcode(call)
                state = "verified" if verified else "unverified"
                say(f"login {call} {state}: {line}")
                send(conn, f"# logresp {call} {state}, server STUB")
                with lock:
                    clients[conn] = call
                continue
            if line.startswith("#"):
                say(f"<{call}> {line}")
                continue
            if not verified:
                say(f"<{call}> dropped (unverified): {line}")
                continue
            say(f"<{call}> {line}")
            broadcast(line, conn)
    except OSError:
        pass
    finally:
        with lock:
            clients.pop(conn, None)
        say(f"disconnected {call}")
        conn.close()


def accept_loop(srv):
    while True:
        conn, addr = srv.accept()
        threading.Thread(target=serve, args=(conn, addr), daemon=True).start()


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 14580
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", port))
    srv.listen()
    say(f"listening on 127.0.0.1:{srv.getsockname()[1]}")
    threading.Thread(target=accept_loop, args=(srv,), daemon=True).start()
    for raw in sys.stdin:
        line = raw.rstrip("\r\n")
        if line:
            broadcast(line)
    srv.close()


if __name__ == "__main__":
    main()
