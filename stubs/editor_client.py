#!/usr/bin/env python3
"""Stand-in for the logic editor client: sends each request (an argument, or a line on stdin)
framed as the Logic server's TcpServer reads it (4-byte little-endian length, UTF-8, one
terminator character) and prints every framed answer and push it receives."""
import socket, struct, sys, threading, time

def read_frames(sock):
    buf = b""
    while True:
        data = sock.recv(65536)
        if not data:
            return
        buf += data
        while len(buf) >= 4:
            n = struct.unpack("<I", buf[:4])[0]
            if len(buf) < 4 + n:
                break
            print(buf[4:4 + n].decode("utf-8", "replace"), flush=True)
            buf = buf[4 + n:]

def main():
    args = sys.argv[1:]
    wait = 3.0
    if len(args) >= 2 and args[0] == "--wait":
        wait, args = float(args[1]), args[2:]
    sock = socket.create_connection(("127.0.0.1", 10000))
    threading.Thread(target=read_frames, args=(sock,), daemon=True).start()
    for req in (args or (line.rstrip("\n") for line in sys.stdin)):
        if req.startswith("sleep "):
            time.sleep(float(req.split()[1]))
            continue
        body = (req + "\n").encode("utf-8")
        sock.sendall(struct.pack("<I", len(body)) + body)
        time.sleep(0.3)
    time.sleep(wait)

if __name__ == "__main__":
    main()
