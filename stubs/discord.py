# Stand-in for the Discord desktop app's local IPC (Rich Presence): listens on
# $XDG_RUNTIME_DIR/discord-ipc-0 and prints each SET_ACTIVITY. Python 3 stdlib only.
import json
import os
import signal
import socket
import struct
import sys
import threading

HANDSHAKE, FRAME, CLOSE, PING, PONG = 0, 1, 2, 3, 4

READY_DATA = {
    "v": 1,
    "config": {"cdn_host": "cdn.discordapp.com", "api_endpoint": "//discord.com/api",
               "environment": "production"},
    "user": {"id": "100000000000000001", "username": "fahrer", "discriminator": "0",
             "global_name": "Fahrer", "avatar": None, "bot": False, "flags": 0, "premium_type": 0},
}


def read_exact(conn, n):
    buf = b""
    while len(buf) < n:
        chunk = conn.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


def send(conn, op, obj):
    body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
    conn.sendall(struct.pack("<ii", op, len(body)) + body)


def show(activity):
    if activity is None:
        print("Aktivität gelöscht", flush=True)
        return
    start = (activity.get("timestamps") or {}).get("start")
    buttons = ", ".join("%s→%s" % (b.get("label"), b.get("url")) for b in activity.get("buttons") or [])
    print("Aktivität: details=%s state=%s start=%s buttons=[%s]"
          % (activity.get("details"), activity.get("state"), start, buttons), flush=True)


def serve(conn):
    with conn:
        while True:
            head = read_exact(conn, 8)
            if head is None:
                return
            op, length = struct.unpack("<ii", head)
            body = read_exact(conn, length) if length > 0 else b""
            if body is None:
                return
            if op == CLOSE:
                return
            if op == PING:
                conn.sendall(struct.pack("<ii", PONG, len(body)) + body)
                continue
            try:
                msg = json.loads(body.decode("utf-8")) if body else {}
            except ValueError:
                return
            if op == HANDSHAKE:
                send(conn, FRAME, {"cmd": "DISPATCH", "evt": "READY", "nonce": None, "data": READY_DATA})
            elif op == FRAME:
                cmd = msg.get("cmd")
                data = None
                if cmd == "SET_ACTIVITY":
                    data = (msg.get("args") or {}).get("activity")
                    show(data)
                send(conn, FRAME, {"cmd": cmd, "nonce": msg.get("nonce"), "evt": None, "data": data})


def main():
    base = os.environ.get("XDG_RUNTIME_DIR") or "/tmp"
    path = os.path.join(base, "discord-ipc-0")
    if os.path.exists(path):
        os.remove(path)
    srv = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    srv.bind(path)
    srv.listen(8)
    # SIGTERM ends like Ctrl+C, so the socket file is removed.
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("Discord-Ersatz hört auf " + path, flush=True)
    try:
        while True:
            conn, _ = srv.accept()
            threading.Thread(target=serve, args=(conn,), daemon=True).start()
    except KeyboardInterrupt:
        pass
    finally:
        srv.close()
        if os.path.exists(path):
            os.remove(path)


if __name__ == "__main__":
    main()
