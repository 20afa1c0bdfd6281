"""Stand-in for the printers' SNMP v1 agent, a module of printer.py. Every device of printers.json
answers GetRequest and GetNextRequest (community "public"; other communities get no answer) on
UDP 161 of its own address from this table:
  1.3.6.1.2.1.1.1.0                   sysDescr        the model
  1.3.6.1.2.1.2.2.1.6.1 / .2          ifPhysAddress   interface 1 (loopback, empty), 2 (the MAC)
  1.3.6.1.2.1.25.3.2.1.3.1            hrDeviceDescr   the model (what SnmpModel.ReadModel walks)
  1.3.6.1.2.1.43.10.2.1.4.1.1         prtMarkerLifeCount, the total pages (mono + colour)
  1.3.6.1.4.1.2699.1.4.1.4.2.1.2.1.1  mono pages  \  only devices without "split": false in
  1.3.6.1.4.1.2699.1.4.1.4.2.1.4.1.1  colour pages/  printers.json answer these
An unknown OID in a Get, or a GetNext past the table's end, answers error-status noSuchName (2)
with its index, as SNMP v1 does. The counters start from the device's address and are kept in
<JOBS_DIR>/../snmp-counters.json, so they survive a restart.
Control command (POST http://127.0.0.1:5398/<name>?ip=<device ip>):
  pages?mono=N&color=M   prints N mono and M colour pages (defaults 1 and 0) and answers the counters
"""
import json, os, socket, threading

LOCK = threading.Lock()
STATE = os.path.join(os.path.dirname(os.environ.get("JOBS_DIR", "/tmp/lannedor-stubs/jobs").rstrip("/")), "snmp-counters.json")
COUNTERS = {}
SPLIT = ("1.3.6.1.4.1.2699.1.4.1.4.2.1.2.1.1", "1.3.6.1.4.1.2699.1.4.1.4.2.1.4.1.1")


def load():
    try:
        with open(STATE, encoding="utf-8") as f:
            COUNTERS.update(json.load(f))
    except (OSError, ValueError):
        pass


def save():
    os.makedirs(os.path.dirname(STATE), exist_ok=True)
    with open(STATE + ".tmp", "w", encoding="utf-8") as f:
        json.dump(COUNTERS, f)
    os.replace(STATE + ".tmp", STATE)


def counters(device):
    ip = device["ip"]
    if ip not in COUNTERS:
        last = int(ip.rsplit(".", 1)[1])
        COUNTERS[ip] = {"mono": 10000 * last + 123, "color": 3000 * last + 45}
    return COUNTERS[ip]


# --- BER ---
def tlv(tag, value):
    n = len(value)
    if n < 128:
        length = bytes([n])
    else:
        raw = n.to_bytes((n.bit_length() + 7) // 8, "big")
        length = bytes([0x80 | len(raw)]) + raw
    return bytes([tag]) + length + value


def integer(tag, value):
    raw = value.to_bytes(max(1, (value.bit_length() + 8) // 8), "big", signed=True)
    return tlv(tag, raw)


def oid_bytes(text):
    arcs = [int(x) for x in text.split(".")]
    out = bytearray([40 * arcs[0] + arcs[1]])
    for arc in arcs[2:]:
        part = [arc & 0x7F]
        arc >>= 7
        while arc:
            part.insert(0, (arc & 0x7F) | 0x80)
            arc >>= 7
        out += bytes(part)
    return tlv(0x06, bytes(out))


def oid_text(data):
    arcs, cur = [data[0] // 40, data[0] % 40], 0
    for b in data[1:]:
        cur = cur * 128 + (b & 0x7F)
        if not b & 0x80:
            arcs.append(cur)
            cur = 0
    return ".".join(map(str, arcs))


def read(data, pos):
    tag, n = data[pos], data[pos + 1]
    pos += 2
    if n & 0x80:
        count = n & 0x7F
        n = int.from_bytes(data[pos:pos + count], "big")
        pos += count
    if pos + n > len(data):
        raise ValueError("short")
    return tag, data[pos:pos + n], pos + n


def children(data):
    out, pos = [], 0
    while pos < len(data):
        tag, value, pos = read(data, pos)
        out.append((tag, value))
    return out


def key(oid):
    return tuple(int(x) for x in oid.split("."))


def table(device):
    c = counters(device)
    model = device["model"].encode("utf-8")
    mac = bytes(int(x, 16) for x in device.get("mac", "02:00:00:00:00:00").split(":"))
    rows = {
        "1.3.6.1.2.1.1.1.0": tlv(0x04, model),
        "1.3.6.1.2.1.2.2.1.6.1": tlv(0x04, b""),
        "1.3.6.1.2.1.2.2.1.6.2": tlv(0x04, mac),
        "1.3.6.1.2.1.25.3.2.1.3.1": tlv(0x04, model),
        "1.3.6.1.2.1.43.10.2.1.4.1.1": integer(0x41, c["mono"] + c["color"]),
    }
    if device.get("split", True):
        rows[SPLIT[0]] = integer(0x41, c["mono"])
        rows[SPLIT[1]] = integer(0x41, c["color"])
    return sorted(rows.items(), key=lambda kv: key(kv[0]))


def answer(device, packet):
    """The GetResponse for one request, or None when it is not ours to answer."""
    _, message, _ = read(packet, 0)
    top = children(message)
    if len(top) != 3 or top[1][1] != b"public" or top[2][0] not in (0xA0, 0xA1):
        return None
    pdu = children(top[2][1])
    request_id, binds = pdu[0][1], children(pdu[3][1])
    with LOCK:
        rows = table(device)
    found, error, index = [], 0, 0
    for i, (_, bind) in enumerate(binds, 1):
        oid = oid_text(children(bind)[0][1])
        if top[2][0] == 0xA0:
            hit = next(((o, v) for o, v in rows if o == oid), None)
        else:
            hit = next(((o, v) for o, v in rows if key(o) > key(oid)), None)
        if hit is None:
            error, index = 2, i
            break
        found.append(tlv(0x30, oid_bytes(hit[0]) + hit[1]))
    if error:   # v1: the request's varbinds come back unchanged with the error
        varbinds = pdu[3][1]
    else:
        varbinds = b"".join(found)
    body = tlv(0x02, request_id) + integer(0x02, error) + integer(0x02, index) + tlv(0x30, varbinds)
    return tlv(0x30, integer(0x02, 0) + tlv(0x04, b"public") + tlv(0xA2, body))


def serve(device, sock):
    while True:
        packet, peer = sock.recvfrom(65535)
        try:
            reply = answer(device, packet)
        except (ValueError, IndexError):
            reply = None
        if reply:
            sock.sendto(reply, peer)


def start(device, web):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((device["ip"], 161))
    threading.Thread(target=serve, args=(device, sock), daemon=True).start()


def pages(device, query):
    with LOCK:
        c = counters(device)
        c["mono"] += int(query.get("mono", 1))
        c["color"] += int(query.get("color", 0))
        save()
        return {"ip": device["ip"], "mono": c["mono"], "color": c["color"], "total": c["mono"] + c["color"]}


def register(control):
    load()
    control("pages", pages)
