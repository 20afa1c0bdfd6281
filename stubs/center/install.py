"""Stand-in for two profile-center routes of the installer: module of center.py.

  POST /api/profiles/monitoring-account  {"id": "<profile id>"} -> {"account", "password"}: the
        monitoring (Tintec) account of a downloaded profile (CustomerTintec.Download). 404 with
        {"error"} when the center keeps no account for that profile.
  POST /api/usb-install/verify  {"password": "..."} -> {"ok": true} when it equals the USB install
        password; otherwise 403 {"error": "암호가 맞지 않습니다."} (UsbPasswordForm shows it).

Data: <data>/install.json, read on every request:
  {"usbInstallPassword": "...", "monitoringAccounts": {"<profile id>": {"account": "...",
   "password": "..."}}}
Each call is noted on the center's log (route, profile id or whether the password matched; never
the password itself).
"""
import hmac, json, os, sys, time

DATA = None


def load():
    path = os.path.join(DATA, "install.json")
    if not os.path.isfile(path):
        return {}
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f)


def note(**entry):
    entry["time"] = time.strftime("%Y-%m-%dT%H:%M:%S")
    sys.stderr.write("install: " + json.dumps(entry, ensure_ascii=False) + "\n")


def body(req):
    try:
        data = req.json()
    except ValueError:
        return None
    return data if isinstance(data, dict) else None


def monitoring_account(req):
    data = body(req)
    pid = str((data or {}).get("id") or "")
    if not pid:
        return 400, {"error": "프로필 id가 없습니다."}
    found = (load().get("monitoringAccounts") or {}).get(pid)
    note(route="monitoring-account", id=pid, found=bool(found))
    if not found or not found.get("account") or not found.get("password"):
        return 404, {"error": "이 프로필에 등록된 모니터링 계정이 없습니다."}
    return 200, {"account": found["account"], "password": found["password"]}


def usb_verify(req):
    data = body(req)
    given = str((data or {}).get("password") or "")
    kept = str(load().get("usbInstallPassword") or "")
    ok = bool(kept) and bool(given) and hmac.compare_digest(given.encode("utf-8"), kept.encode("utf-8"))
    note(route="usb-install/verify", ok=ok)
    if not ok:
        return 403, {"error": "암호가 맞지 않습니다."}
    return 200, {"ok": True}


def register(route, data):
    global DATA
    DATA = data
    route("POST", "/api/profiles/monitoring-account", monitoring_account)
    route("POST", "/api/usb-install/verify", usb_verify)
