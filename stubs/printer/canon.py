"""Canon stand-in: the Remote UI address book of the stand-in Canon printers (printers.json maker
"canon", 127.0.0.3), a module of printer.py on each such device's HTTP port 80. It answers the
calls src/CanonRui.cs makes (this file defines them; no public description of the device was used),
plain HTTP with JSON, from an address book it keeps in memory:
  GET    /rui/addressbook              {"books": [{"id": "1", "name": ..., "count": n}]}
  GET    /rui/addressbook/1            {"entries": [{"id", "name", "type", "host", "path", "user"}]}
  POST   /rui/addressbook/1            JSON name, type, host, path, user, password -> 201 {"id"}
  DELETE /rui/addressbook/1/<id>       204
Control commands (POST http://127.0.0.1:5398/<name>?ip=127.0.0.3): canon-lock / canon-unlock
(while locked every call is answered 423, as when the address book is in use on the panel) and
canon-book (the entries). Other stand-in printers do not answer these paths (404)."""
import json, threading

BOOK = "1"
FIELDS = ("name", "type", "host", "path", "user")


def applies(device):
    return (device or {}).get("maker") == "canon"


def reply(status, data=None):
    body = b"" if data is None else json.dumps(data, ensure_ascii=False).encode("utf-8")
    return status, body, "application/json"


def shown(entry):
    return {k: v for k, v in entry.items() if k != "password"}


def remote_ui(device, req):
    state = device["canon"]
    with state["lock"]:
        if state["locked"]:
            return reply(423, {"error": "address book in use"})
        parts = [p for p in req.url_path[len("/rui/addressbook"):].split("/") if p]
        entries = state["entries"]
        if not parts and req.method == "GET":
            return reply(200, {"books": [{"id": BOOK, "name": "주소록 1", "count": len(entries)}]})
        if not parts or parts[0] != BOOK:
            return reply(404, {"error": "no such address book"})
        if len(parts) == 1 and req.method == "GET":
            return reply(200, {"entries": [shown(e) for e in entries]})
        if len(parts) == 1 and req.method == "POST":
            try:
                data = json.loads(req.body.decode("utf-8"))
            except ValueError:
                return reply(400, {"error": "bad JSON"})
            if not data.get("name") or data.get("type") != "ftp" or not data.get("host"):
                return reply(400, {"error": "name, type ftp and host are needed"})
            state["next"] += 1
            entry = {"id": str(state["next"])}
            entry.update({k: str(data.get(k, "")) for k in FIELDS})
            entry["password"] = str(data.get("password", ""))
            entries.append(entry)
            print("canon %s: added %s -> ftp://%s" % (device["ip"], entry["name"], entry["host"]), flush=True)
            return reply(201, {"id": entry["id"]})
        if len(parts) == 2 and req.method == "DELETE":
            gone = [e for e in entries if e["id"] == parts[1]]
            if not gone:
                return reply(404, {"error": "no such entry"})
            entries.remove(gone[0])
            print("canon %s: removed %s -> ftp://%s" % (device["ip"], gone[0]["name"], gone[0]["host"]), flush=True)
            return reply(204)
        return reply(405, {"error": "method not allowed"})


def set_lock(locked):
    def handler(device, query):
        if not applies(device):
            return {"error": "not a Canon device"}
        with device["canon"]["lock"]:
            device["canon"]["locked"] = locked
        return {"ip": device["ip"], "locked": locked}
    return handler


def book(device, query):
    if not applies(device):
        return {"error": "not a Canon device"}
    with device["canon"]["lock"]:
        return {"ip": device["ip"], "locked": device["canon"]["locked"], "entries": [shown(e) for e in device["canon"]["entries"]]}


def register(control):
    control("canon-lock", set_lock(True))
    control("canon-unlock", set_lock(False))
    control("canon-book", book)


def start(device, web):
    if not applies(device):
        return
    device["canon"] = {"lock": threading.Lock(), "locked": False, "entries": [], "next": 0}
    web.add("/rui/addressbook", remote_ui)
