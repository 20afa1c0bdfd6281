"""Heartbeat center routes of the center stand-in (https://heartbeat.example:5443).
POST /api/heartbeat/beat      the tray's beat (Heartbeat.Beat): kept per PC name with its time and
                              the address it came from.
POST /api/heartbeat/counters  page counters (Heartbeat.Report): kept per PC and printer MAC.
POST /api/heartbeat/site      the installer's question (AskSiteTintec: company, location, pc):
                              answered {"pcs": [...]} from the kept beats of PCs that beat from the
                              same address as the asker (same office) plus the asker itself.
                              online = beat within 15 minutes; sameSite = same address; sameNet =
                              same address and a shared /24 with the asker's own latest beat (or
                              same address when the asker has no addresses of its own);
                              tintec = the beat's monitoring state, error = no fresh beat.
Every route wants the X-SDS-Beat key the program sends. Kept in <data>/heartbeat.json."""
import json, os, threading, time

KEY = "YOUR_BEAT_KEY"
ONLINE = 15 * 60
lock = threading.Lock()


def register(route, data):
    path = os.path.join(data, "heartbeat.json")

    def load():
        try:
            with open(path, encoding="utf-8") as f:
                return json.load(f)
        except (OSError, ValueError):
            return {"beats": {}, "counters": {}}

    def save(state):
        with open(path + ".tmp", "w", encoding="utf-8") as f:
            json.dump(state, f, ensure_ascii=False, indent=1)
        os.replace(path + ".tmp", path)

    def body(req):
        if req.headers.get("X-SDS-Beat") != KEY:
            return None
        data = req.json()
        return data if isinstance(data, dict) and str(data.get("pc") or "") else None

    def beat(req):
        data = body(req)
        if data is None:
            return 401, {"error": "잘못된 요청"}
        with lock:
            state = load()
            data["at"], data["from"] = time.time(), req.client
            state["beats"][data["pc"]] = data
            save(state)
        return 200, {"ok": True}

    def counters(req):
        data = body(req)
        if data is None or not isinstance(data.get("counters"), list):
            return 401, {"error": "잘못된 요청"}
        with lock:
            state = load()
            kept = state["counters"].setdefault(data["pc"], {})
            for row in data["counters"]:
                if isinstance(row, dict) and "pages" in row:
                    kept[str(row.get("mac") or row.get("ip"))] = dict(row, at=time.time())
            save(state)
        return 200, {"ok": True, "kept": len(kept)}

    def nets(beat_):
        return {ip.rsplit(".", 1)[0] for ip in beat_.get("ips") or [] if isinstance(ip, str) and "." in ip}

    def site(req):
        data = body(req)
        if data is None:
            return 401, {"error": "잘못된 요청"}
        with lock:
            beats = load()["beats"]
        now, asker = time.time(), beats.get(data["pc"])
        mine = nets(asker) if asker else set()
        pcs = []
        for name, b in sorted(beats.items()):
            same_site = b.get("from") == req.client
            if not same_site and name.lower() != data["pc"].lower():
                continue
            online = now - b.get("at", 0) < ONLINE
            tintec = b.get("tintec") or {}
            pcs.append({
                "pc": name, "online": online, "sameSite": same_site,
                "sameNet": same_site and (bool(mine & nets(b)) if mine else True),
                "tintec": {"installed": tintec.get("installed") is True,
                           "running": online and tintec.get("running") is True, "error": not online},
                "lastBeat": time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(b.get("at", 0))),
                "lastScan": b.get("lastScan", ""), "ftp": b.get("ftp", ""), "printers": b.get("printers", [])})
        return 200, {"company": data.get("company", ""), "location": data.get("location", ""), "pcs": pcs}

    route("POST", "/api/heartbeat/beat", beat)
    route("POST", "/api/heartbeat/counters", counters)
    route("POST", "/api/heartbeat/site", site)
