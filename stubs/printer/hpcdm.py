"""Stand-in for the HP printers' CDM web API (HTTPS, port 443) as HpCdm speaks it; answers only for
devices with maker == "hp". OAuth sign-in: GET /cdm/oauth2/v1/authorize notes the redirect and sends
the browser to the login page, POST /cdm/security/v1/authenticate checks user "admin" with the
device's admin PIN ("pin" in printers.json) and hands out a one-time code, POST /cdm/oauth2/v1/token
swaps that code for a bearer token. With the token: shortcuts (quick sets: list, create, delete),
job tickets (create from defaults/scanNetworkFolder, get, patch, delete) and networkFolder
verifyAccess (a TCP connect to port 445 of the path's host). Quick sets and tickets are kept in
memory per device; passwords are kept but never returned. Control: POST
http://127.0.0.1:5398/quicksets?ip=<ip> lists them; .../add-quickset?ip=<ip>&title=..&path=..
adds one as set up on the printer's panel."""
import json, secrets, socket, threading, urllib.parse

LOCK = threading.RLock()


def state(device):
    with LOCK:
        return device.setdefault("cdm", {"pending": {}, "codes": {}, "tokens": set(), "shortcuts": [],
                                         "tickets": {}, "verify": {"state": "idle"}})


def reply(status, data=None, headers=None):
    body = json.dumps(data, ensure_ascii=False).encode("utf-8") if data is not None else b""
    return (status, body, "application/json", headers or {})


def public(ticket):
    """A ticket as the device shows it: credentials without their password."""
    shown = json.loads(json.dumps(ticket))
    for dest in shown["dest"]["folder"]["destinationList"]:
        dest.get("credential", {}).pop("password", None)
    return shown


def new_ticket(reference):
    ticket_id = secrets.token_hex(8)
    return {"ticketId": ticket_id, "ticketReference": reference,
            "src": {"scan": {"colorMode": "color", "resolution": "e300Dpi", "mediaSize": "iso_a4_210x297mm"}},
            "pipelineOptions": {"sendFileAttributes": {"fileName": "", "prefix": "", "suffix": "", "fileType": "pdf"}},
            "dest": {"folder": {"destinationList": [{"id": secrets.token_hex(4), "path": "",
                                                     "credential": {"credentialType": "alwaysUseCredential",
                                                                    "domainName": "", "userName": "", "password": ""}}]}}}


def merge(target, patch):
    """Merges a PATCH body into a ticket; folder destinations are matched by id."""
    for key, value in patch.items():
        if key == "destinationList":
            for item in value:
                match = [d for d in target[key] if d["id"] == item.get("id")]
                if not match:
                    raise KeyError("destination " + str(item.get("id")))
                cred = item.get("credential")
                merge(match[0], {k: v for k, v in item.items() if k != "credential"})
                if cred is not None:
                    match[0].setdefault("credential", {}).update(cred)
        elif isinstance(value, dict) and isinstance(target.get(key), dict):
            merge(target[key], value)
        else:
            target[key] = value


def add_quickset(cdm, title, path, user="", password=""):
    ticket = new_ticket("defaults/scanNetworkFolder")
    dest = ticket["dest"]["folder"]["destinationList"][0]
    dest["path"] = path
    dest["credential"].update({"userName": user, "password": password})
    cdm["tickets"][ticket["ticketId"]] = ticket
    shortcut = {"id": secrets.token_hex(8), "title": title, "type": "singleJob", "action": "open", "origin": "device",
                "source": "scan", "destinations": ["networkFolder"], "factory": "false", "readOnly": "false",
                "copyAllowed": "true", "links": [{"rel": "shortcut", "href": "/cdm/jobTicket/v1/tickets/" + ticket["ticketId"]}]}
    cdm["shortcuts"].append(shortcut)
    return shortcut


def verify(cdm, path):
    """Tries the folder's host on SMB (445), as the device does before saving a folder quick set."""
    parts = path.replace("/", "\\").lstrip("\\").split("\\")
    result = "invalidPath"
    if path.startswith("\\\\") and len(parts) >= 2 and parts[0] and parts[1]:
        try:
            socket.create_connection((parts[0], 445), timeout=0.5).close()
            result = "success"
        except OSError:
            result = "hostUnreachable"
    cdm["verify"] = {"state": result, "path": path}


def cdm_api(device, req):
    cdm = state(device)
    path = req.url_path.rstrip("/")
    if path == "/cdm/oauth2/v1/authorize":
        if req.query.get("response_type") != "code" or not req.query.get("redirect_uri"):
            return reply(400, {"error": "invalid_request"})
        cdm["pending"][req.query.get("state", "")] = req.query["redirect_uri"]
        return reply(302, None, {"Location": "/device/security/login/?" + urllib.parse.urlencode(req.query)})
    if path == "/cdm/security/v1/authenticate":
        form = json.loads(req.body or b"{}")
        redirect = cdm["pending"].pop(form.get("state", ""), None)
        if redirect is None:
            return reply(400, {"error": "unknown state"})
        if form.get("username") != "admin" or form.get("password") != device.get("pin"):
            return reply(401, {"error": "invalidCredentials"})
        code = secrets.token_urlsafe(16)
        cdm["codes"][code] = redirect
        return reply(200, {"code": code, "redirect_uri": redirect, "state": form.get("state")})
    if path == "/cdm/oauth2/v1/token":
        form = {k: v[0] for k, v in urllib.parse.parse_qs(req.body.decode("utf-8")).items()}
        redirect = cdm["codes"].pop(form.get("code", ""), None)
        if form.get("grant_type") != "authorization_code" or redirect is None or redirect != form.get("redirect_uri"):
            return reply(400, {"error": "invalid_grant"})
        token = secrets.token_urlsafe(24)
        cdm["tokens"].add(token)
        return reply(200, {"access_token": token, "token_type": "Bearer", "expires_in": 3600})

    if req.headers.get("Authorization", "")[7:] not in cdm["tokens"]:
        return reply(401, {"error": "unauthorized"})
    parts = path.split("/")[2:]  # e.g. shortcut, v1, shortcuts, <id>
    with LOCK:
        if parts[:3] == ["shortcut", "v1", "shortcuts"]:
            if len(parts) == 3 and req.method == "GET":
                return reply(200, {"version": "1.0.0", "shortcuts": cdm["shortcuts"]})
            if len(parts) == 3 and req.method == "POST":
                shortcut = json.loads(req.body)
                if not shortcut.get("title"):
                    return reply(400, {"error": "title required"})
                shortcut["id"] = shortcut.get("id") or secrets.token_hex(8)
                cdm["shortcuts"].append(shortcut)
                return reply(201, shortcut, {"Location": "/cdm/shortcut/v1/shortcuts/" + shortcut["id"]})
            if len(parts) == 4 and req.method == "DELETE":
                kept = [s for s in cdm["shortcuts"] if s["id"] != parts[3]]
                found = len(kept) != len(cdm["shortcuts"])
                cdm["shortcuts"] = kept
                return reply(200 if found else 404, {} if found else {"error": "no such shortcut"})
        if parts[:3] == ["jobTicket", "v1", "tickets"]:
            if len(parts) == 3 and req.method == "POST":
                reference = json.loads(req.body).get("ticketReference")
                if reference != "defaults/scanNetworkFolder":
                    return reply(400, {"error": "unknown ticketReference"})
                ticket = new_ticket(reference)
                cdm["tickets"][ticket["ticketId"]] = ticket
                return reply(201, public(ticket), {"Location": "/cdm/jobTicket/v1/tickets/" + ticket["ticketId"]})
            ticket = cdm["tickets"].get(parts[3]) if len(parts) == 4 else None
            if ticket is None:
                return reply(404, {"error": "no such ticket"})
            if req.method == "GET":
                return reply(200, public(ticket))
            if req.method == "PATCH":
                try:
                    merge(ticket, json.loads(req.body))
                except (KeyError, TypeError, AttributeError) as e:
                    return reply(400, {"error": "bad patch: " + str(e)})
                return reply(200, public(ticket))
            if req.method == "DELETE":
                del cdm["tickets"][parts[3]]
                return reply(200, {})
        if parts == ["networkFolder", "v1", "verifyAccess"]:
            if req.method == "PATCH":
                body = json.loads(req.body)
                cdm["verify"] = {"state": "processing", "path": body.get("path", "")}
                threading.Thread(target=verify, args=(cdm, body.get("path", "")), daemon=True).start()
                return reply(200, {"state": "processing"})
            if req.method == "GET":
                return reply(200, cdm["verify"])
    return reply(404, {"error": "not found"})


def start(device, web):
    if device.get("maker") == "hp":
        web.add("/cdm/", cdm_api, tls=True)


def register(control):
    def listing(device, query):
        cdm = state(device)
        return [{"title": s["title"], "id": s["id"],
                 "path": "; ".join(cdm["tickets"][l["href"].rsplit("/", 1)[1]]["dest"]["folder"]["destinationList"][0]["path"]
                                   for l in s.get("links", []) if l["href"].rsplit("/", 1)[1] in cdm["tickets"])}
                for s in cdm["shortcuts"]]

    def adding(device, query):
        with LOCK:
            return add_quickset(state(device), query["title"], query["path"], query.get("user", ""), query.get("password", ""))

    control("quicksets", listing)
    control("add-quickset", adding)
