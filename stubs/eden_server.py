#!/usr/bin/env python3
"""Stand-in for the EVE bus server (the home's device bus, "Eden" frames over TCP) that the Logic
server's Eden client (Logic/src/eve) connects to.

    python3 stubs/eden_server.py --port 18000 [--params stubs/eden_params.txt] [--user logic --password logic]

It listens on 127.0.0.1 and
- authenticates monitor (1000001) and command (1000002) sockets: BLOB "user|password" XOR 0x37,
  answered with a BLOB of byte 0 and the socket's uint id (byte 2 and the socket closed when refused);
- relates a command socket to its monitor socket (1000003 with the monitor's id): answers to the
  command socket's queries go to that monitor socket;
- serves the parameters of the params file (lines `<id> <ParameterType> <name> [<value>]`): the
  list (1010001, BLOB of uint ids), a parameter's configuration (1010002, a string
  `<parameter uid="12" type="ParameterSwitch" name="..."/>`) and its value (a query on its id);
- stores a value set on a parameter id, in the parameter's type, and sends it to every monitor;
- prints every frame it receives and every broadcast message (1010022);
- answers the MD5 (1010007) and the download (1010006) of its configuration, which is the params file;
- reads stdin: `set <id> <value>` changes a parameter as a device would (sent to every monitor);
  `md5 <text>` makes it announce that MD5 instead of the file's (to try the client's check).
"""
import argparse, hashlib, os, socket, struct, sys, threading
from xml.sax.saxutils import quoteattr

UNKNOWN, BOOL, CHAR, UCHAR, SHORT, USHORT, INT, UINT, LONG, ULONG, FLOAT, DOUBLE, STRING, BLOB = range(14)
TYPE_NAMES = ["UnKnown", "Bool", "Char", "UChar", "Short", "UShort", "Int", "UInt", "Long", "ULong", "Float", "Double", "String", "BLOB"]
CONSULT, SET, SET_CONTROL, RESPONSE = 0, 1, 2, 3
AUTH_MONITOR, AUTH_COMMAND, RELATE = 1000001, 1000002, 1000003
LIST, CONFIG, DOWNLOAD, MD5, BROADCAST = 1010001, 1010002, 1010006, 1010007, 1010022
# the bus type of each parameter kind, as its component reads and writes it (the week program is one byte)
KINDS = {"ParameterHDScene": UCHAR, "ParameterVRScene": UCHAR, "ParameterAlert": UCHAR, "ParameterByte": UCHAR,
         "ParameterSwitch": UCHAR, "ParameterSwitchRelease": UCHAR, "ParameterShutter": UCHAR,
         "ParameterTuner": FLOAT, "ParameterThermo": FLOAT, "ParameterSlider": FLOAT, "ParameterColor": UINT,
         "ParameterCamera": STRING, "ParameterInfo": STRING, "ParameterThermoChronoWeek": UCHAR}
PACK = {BOOL: "<?", CHAR: "<B", UCHAR: "<B", SHORT: "<h", USHORT: "<H", INT: "<i", UINT: "<I", LONG: "<i",
        ULONG: "<I", FLOAT: "<f", DOUBLE: "<d"}


def log(*a):
    print(*a, flush=True)


def encode(vtype, value):
    if vtype == STRING:
        return str(value).encode("utf-8") + b"\0"
    if vtype == BLOB:
        return bytes(value)
    return struct.pack(PACK[vtype], value)


def decode(vtype, data):
    if vtype == STRING:
        return data.decode("utf-8", "replace").replace("\0", "")
    if vtype == BLOB:
        return data
    if vtype in PACK:
        return struct.unpack_from(PACK[vtype], data)[0]
    return data


def convert(vtype, value):
    """A value (text from stdin or the params file, or a decoded frame value) in the bus type vtype."""
    if vtype == STRING:
        return value.decode("utf-8", "replace") if isinstance(value, bytes) else str(value)
    if vtype == BLOB:
        if isinstance(value, (bytes, str)):
            return value.encode("utf-8") if isinstance(value, str) else value
        return bytes([int(value) & 0xFF])
    if isinstance(value, str):
        value = {"true": 1, "false": 0}.get(value.strip().lower(), value)
    if vtype in (FLOAT, DOUBLE):
        return float(value)
    v = int(float(value)) if isinstance(value, str) else int(value)
    struct.pack(PACK[vtype], v)  # range check
    return v


def frame(scope, vtype, pid, value=None):
    data = b"" if value is None else encode(vtype, value)
    head = bytes([(scope & 0x0F) | ((vtype & 0x0F) << 4), ((vtype >> 4) & 0x0F) | ((pid & 0x0F) << 4),
                  (pid >> 4) & 0xFF, (pid >> 12) & 0xFF])
    small = vtype <= FLOAT
    head += data.ljust(4, b"\0")[:4] if small else struct.pack("<I", len(data))
    chk = 0
    for b in head:
        chk ^= b
    return head + bytes([chk]) + (b"" if small else data)


def read_exact(sock, n):
    buf = b""
    while len(buf) < n:
        part = sock.recv(n - len(buf))
        if not part:
            raise EOFError
        buf += part
    return buf


def read_frame(sock):
    h = read_exact(sock, 9)
    chk = 0
    for b in h[:8]:
        chk ^= b
    scope, vtype = h[0] & 0x0F, ((h[0] >> 4) & 0x0F) | ((h[1] & 0x0F) << 4)
    pid = ((h[1] >> 4) & 0x0F) | (h[2] << 4) | (h[3] << 12)
    data = h[4:8] if vtype <= FLOAT else read_exact(sock, struct.unpack("<I", h[4:8])[0])
    return scope, vtype, pid, data, chk == h[8]


class Conn:
    def __init__(self, sock):
        self.sock, self.role, self.uid, self.monitor, self.lock = sock, "?", 0, None, threading.Lock()

    def send(self, data):
        with self.lock:
            self.sock.sendall(data)


class Bus:
    def __init__(self, args):
        self.args, self.lock, self.monitors, self.next_uid, self.md5 = args, threading.Lock(), {}, 1, None
        self.params = {}
        with open(args.params, encoding="utf-8") as f:
            for line in f:
                parts = line.split(None, 3)
                if not parts or parts[0].startswith("#"):
                    continue
                pid, kind, name = int(parts[0]), parts[1], parts[2]
                self.params[pid] = {"kind": kind, "type": KINDS[kind], "name": name,
                                    "value": convert(KINDS[kind], parts[3].strip() if len(parts) > 3 else "0")}

    def config_bytes(self):
        with open(self.args.params, "rb") as f:
            return f.read()

    def to_monitors(self, pid):
        p = self.params[pid]
        data = frame(SET, p["type"], pid, p["value"])
        for m in list(self.monitors.values()):
            try:
                m.send(data)
            except OSError:
                pass

    def store(self, pid, value, who):
        p = self.params[pid]
        try:
            p["value"] = convert(p["type"], value)
        except (ValueError, struct.error, OverflowError) as e:
            log("CANNOT STORE %d %s = %r as %s: %s" % (pid, p["name"], value, TYPE_NAMES[p["type"]], e))
            return
        log("%s %d %s = %r" % (who, pid, p["name"], p["value"]))
        self.to_monitors(pid)

    def serve(self, sock):
        c = Conn(sock)
        try:
            scope, vtype, pid, data, ok = read_frame(sock)
            creds = bytes(b ^ 0x37 for b in data).decode("utf-8", "replace")
            role = {AUTH_MONITOR: "monitor", AUTH_COMMAND: "command"}.get(pid)
            if role is None or creds != self.args.user + "|" + self.args.password:
                log("AUTH REFUSED id=%d user=%s" % (pid, creds.split("|")[0]))
                sock.sendall(frame(RESPONSE, BLOB, pid, b"\x02"))
                return
            with self.lock:
                c.role, c.uid = role, self.next_uid
                self.next_uid += 1
                if role == "monitor":
                    self.monitors[c.uid] = c
            log("AUTH OK %s %d user=%s" % (role, c.uid, self.args.user))
            c.send(frame(RESPONSE, BLOB, pid, b"\x00" + struct.pack("<I", c.uid)))
            while True:
                self.command(c, *read_frame(sock))
        except (EOFError, OSError):
            pass
        finally:
            with self.lock:
                self.monitors.pop(c.uid, None)
            sock.close()
            if c.uid:
                log("CLOSED %s %d" % (c.role, c.uid))

    def answer(self, c, vtype, pid, value=None):
        if c.monitor is None:
            log("NO MONITOR related to %s %d: answer to %d dropped" % (c.role, c.uid, pid))
        else:
            c.monitor.send(frame(RESPONSE, vtype, pid, value))

    def command(self, c, scope, vtype, pid, data, ok):
        value = decode(vtype, data)
        log("FRAME %s %d scope=%d type=%s id=%d value=%r%s" % (c.role, c.uid, scope, TYPE_NAMES[vtype] if vtype < 14 else vtype,
                                                            pid, value, "" if ok else " BAD CHECKSUM"))
        if pid == RELATE:
            c.monitor = self.monitors.get(value)
            log("RELATED command %d to monitor %d" % (c.uid, value))
        elif pid == BROADCAST:
            log("BROADCAST " + str(value))
        elif pid == LIST:
            self.answer(c, BLOB, LIST, b"".join(struct.pack("<I", i) for i in sorted(self.params)))
        elif pid == CONFIG and value in self.params:
            p = self.params[value]
            self.answer(c, STRING, CONFIG, "<parameter uid=\"%d\" type=%s name=%s/>" % (value, quoteattr(p["kind"]), quoteattr(p["name"])))
        elif pid == MD5:
            self.answer(c, STRING, MD5, self.md5 or hashlib.md5(self.config_bytes()).hexdigest())
        elif pid == DOWNLOAD:
            data = self.config_bytes()
            if str(value).lower() == (self.md5 or hashlib.md5(data).hexdigest()):
                self.answer(c, UCHAR, DOWNLOAD, 1)
                return
            self.answer(c, ULONG, DOWNLOAD, len(data))
            for i in range(0, len(data), 64):
                self.answer(c, BLOB, DOWNLOAD, data[i:i + 64])
            self.answer(c, UCHAR, DOWNLOAD, 0)
        elif pid in self.params:
            p = self.params[pid]
            if scope == CONSULT:
                self.answer(c, p["type"], pid, p["value"])
            else:
                self.store(pid, value, "SET")


def stdin_loop(bus):
    for line in sys.stdin:
        parts = line.split(None, 2)
        try:
            if len(parts) == 3 and parts[0] == "set" and int(parts[1]) in bus.params:
                bus.store(int(parts[1]), parts[2].rstrip("\n"), "DEVICE")
            elif len(parts) == 2 and parts[0] == "md5":
                bus.md5 = parts[1].strip().lower()
                log("MD5 announced: " + bus.md5)
            else:
                log("? set <id> <value> | md5 <text>")
        except ValueError:
            log("? set <id> <value> | md5 <text>")


def main():
    ap = argparse.ArgumentParser(description="EVE bus (Eden) server stand-in")
    ap.add_argument("--port", type=int, default=18000)
    ap.add_argument("--params", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "eden_params.txt"))
    ap.add_argument("--user", default="logic")
    ap.add_argument("--password", default="logic")
    bus = Bus(ap.parse_args())
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", bus.args.port))
    srv.listen(16)
    log("Eden bus stand-in on 127.0.0.1:%d, %d parameters" % (bus.args.port, len(bus.params)))
    threading.Thread(target=stdin_loop, args=(bus,), daemon=True).start()
    while True:
        sock, _ = srv.accept()
        threading.Thread(target=bus.serve, args=(sock,), daemon=True).start()


if __name__ == "__main__":
    main()
