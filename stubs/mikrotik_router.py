#!/usr/bin/env python3
"""Stand-in for the MikroTik router with a GSM modem that ConditionalSms texts through.

Speaks the RouterOS API on 127.0.0.1 (length-prefixed words, a sentence ends with an empty word),
accepts one user (/login with =name= and =password=) and answers the commands MikrotikSms sends:
/tool/sms/send (prints the SMS), /port/print, /interface/ppp-client/enable, /disable and /info
(streamed until /cancel). Every sentence received is printed.

    python3 stubs/mikrotik_router.py --port 8728 [--user admin] [--password secret] [--modem-port usb1]
"""
import argparse
import socketserver
import sys
import threading

ARGS = None


def encode_length(n):
    if n < 0x80:
        return bytes([n])
    if n < 0x4000:
        return (n | 0x8000).to_bytes(2, "big")
    if n < 0x200000:
        return (n | 0xC00000).to_bytes(3, "big")
    if n < 0x10000000:
        return (n | 0xE0000000).to_bytes(4, "big")
    return b"\xf0" + n.to_bytes(4, "big")


class Api(socketserver.BaseRequestHandler):
    def read_byte(self):
        b = self.request.recv(1)
        if not b:
            raise EOFError
        return b[0]

    def read_word(self):
        n = self.read_byte()
        if n & 0x80 == 0:
            pass
        elif n & 0xC0 == 0x80:
            n = ((n & 0x3F) << 8) | self.read_byte()
        elif n & 0xE0 == 0xC0:
            n = ((n & 0x1F) << 16) | (self.read_byte() << 8) | self.read_byte()
        elif n & 0xF0 == 0xE0:
            n = ((n & 0x0F) << 24) | (self.read_byte() << 16) | (self.read_byte() << 8) | self.read_byte()
        else:
            n = int.from_bytes(bytes(self.read_byte() for _ in range(4)), "big")
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data.decode("utf-8", "replace")

    def read_sentence(self):
        words = []
        while True:
            w = self.read_word()
            if w == "":
                return words
            words.append(w)

    def reply(self, *words):
        data = b"".join(encode_length(len(w.encode())) + w.encode() for w in words) + b"\x00"
        with self.lock:
            self.request.sendall(data)

    def handle(self):
        self.lock = threading.Lock()
        self.logged_in = False
        self.streaming = None
        print("connection from %s:%d" % self.client_address, flush=True)
        try:
            while True:
                words = self.read_sentence()
                if not words:
                    continue
                print("<- " + " ".join(words), flush=True)
                self.command(words[0], dict(w[1:].split("=", 1) for w in words[1:] if w.startswith("=") and "=" in w[1:]), words)
        except (EOFError, ConnectionError):
            pass
        if self.streaming:
            self.streaming.set()
        print("connection closed", flush=True)

    def command(self, cmd, attrs, words):
        if cmd == "/login":
            if attrs.get("name") == ARGS.user and attrs.get("password", "") == ARGS.password:
                self.logged_in = True
                self.reply("!done")
            else:
                self.reply("!trap", "=message=invalid user name or password (6)")
                self.reply("!done")
            return
        if not self.logged_in:
            self.reply("!trap", "=message=not logged in")
            self.reply("!done")
            return
        if cmd == "/tool/sms/send":
            print("SMS port=%s channel=%s number=%s text=%s" % (attrs.get("port", ""), attrs.get("channel", ""),
                                                             attrs.get("phone-number", ""), attrs.get("message", "")), flush=True)
            self.reply("!done")
        elif cmd == "/port/print":
            self.reply("!re", "=.id=*1", "=name=" + ARGS.modem_port, "=inactive=false", "=locked=false",
                       "=channels=3", "=used-by=3g-out1", "=device=2-1")
            self.reply("!done")
        elif cmd in ("/interface/ppp-client/enable", "/interface/ppp-client/disable"):
            print("ppp-client %s %s" % (cmd.rsplit("/", 1)[1], attrs.get("numbers", "")), flush=True)
            self.reply("!done")
        elif cmd == "/interface/ppp-client/info":
            self.streaming = threading.Event()
            threading.Thread(target=self.info, args=(self.streaming,), daemon=True).start()
        elif cmd == "/cancel":
            if self.streaming:
                self.streaming.set()
                self.streaming = None
                self.reply("!trap", "=category=2", "=message=interrupted")
                self.reply("!done")
            self.reply("!done")
        elif cmd == "/quit":
            self.reply("!fatal", "=message=session terminated on request")
            raise EOFError
        else:
            self.reply("!trap", "=message=no such command")
            self.reply("!done")

    def info(self, stop):
        while not stop.is_set():
            self.reply("!re", "=pin-status=ready", "=functionality=full", "=current-operator=22299",
                       "=signal-strengh=-67 dBm")
            stop.wait(2)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global ARGS
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8728)
    p.add_argument("--user", default="admin")
    p.add_argument("--password", default="")
    p.add_argument("--modem-port", default="usb1", help="name of the modem port /port/print lists")
    ARGS = p.parse_args()
    with Server(("127.0.0.1", ARGS.port), Api) as server:
        print("MikroTik API stand-in on 127.0.0.1:%d, user %s" % (ARGS.port, ARGS.user), flush=True)
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
