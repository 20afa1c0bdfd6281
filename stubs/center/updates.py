"""Stand-in for the update center's routes (AutoUpdate.Profile / AutoUpdate.Tray): module of
center.py.

  GET /profile-setup/info      {"sha256": ..., "size": ...} of the build on offer
  GET /profile-setup/download  the bytes of that build

The build on offer is the file <data>/profile-setup/LanneDor.exe (put a build there to offer it;
e.g. `dotnet build src/LanneDor.csproj -p:FileVersion=2.13.0.0 -o /tmp/newbuild` and copy
/tmp/newbuild/LanneDor.exe), or the file named by the environment variable UPDATE_BUILD when it is
set. The published record is computed from that file, unless <data>/profile-setup/info.json
exists: then that record is what the center publishes (as a real center publishes a record
beside its file, which can fall out of step with it). With no build on offer both routes answer
404 {"error": ...}, as a center with nothing to hand out.
"""
import hashlib, json, os

FOLDER = None


def build():
    path = os.environ.get("UPDATE_BUILD") or os.path.join(FOLDER, "LanneDor.exe")
    return path if os.path.isfile(path) else None


def info(req):
    path = build()
    if path is None:
        return 404, {"error": "배포 중인 버전이 없습니다."}
    record = os.path.join(FOLDER, "info.json")
    if os.path.isfile(record):
        with open(record, encoding="utf-8-sig") as f:
            return 200, json.load(f)
    with open(path, "rb") as f:
        body = f.read()
    return 200, {"sha256": hashlib.sha256(body).hexdigest(), "size": len(body)}


def download(req):
    path = build()
    if path is None:
        return 404, {"error": "배포 중인 버전이 없습니다."}
    with open(path, "rb") as f:
        return 200, f.read(), "application/octet-stream"


def register(route, data):
    global FOLDER
    FOLDER = os.path.join(data, "profile-setup")
    route("GET", "/profile-setup/info", info)
    route("GET", "/profile-setup/download", download)
