"""Stand-in for the profile center's routes (NasClient, customer screen): module of center.py.

Routes (NasClient.Search / Similar / PeekTargets / Download call them):
  GET /api/profiles/search?q=   {"profiles": [{id, name, version}]}, names containing q (case and
                                spacing ignored, as PackageSettings.Normalize compares them)
  GET /api/profiles/similar?q=  the same list for names close to q (difflib ratio >= 0.5)
  GET /api/profiles/get?id=     signed envelope {Signer: "NAS.Profile.v1", Payload: base64 of the
                                manifest JSON bytes, Signature: base64 RSA-SHA256 PKCS#1 v1.5 over
                                those bytes with profile-key.pem, Authorization: null}
  GET /api/profiles/blob?id=&hash=  the bytes stored under that SHA-256 for the profile: the blob
                                store's file <data>/blobs/<hash> when there is one (where a center
                                keeps blobs uploaded by hash), else the profile's file (or bundle)
Errors answer {"error": "..."} with a status, as NasClient.Call reads them.

Data layout (add a profile by adding a folder; nothing else to register):
  <data>/profiles/<id>/               one profile; <id> is its id (letters, digits, - _ and Hangul)
  <data>/profiles/<id>/_profile.json  {"name": "업체 이름", "version": 1, "bundles": ["Drivers/HP"]}
                                      name defaults to <id>, version to 1, bundles to none
  <data>/profiles/<id>/설정.json       the profile's settings (required by the client)
  <data>/profiles/<id>/Drivers/..., Tools/..., anything else: the profile's files
  <data>/profiles/<id>/_envelope.json  optional: a signed envelope kept as saved (as a real center
                                      keeps what an admin upload saved); /get then serves it as is
The manifest {type: "TeldaTia.Profile.v1", id, name, version, signedAt, files: [{path, hash,
size}]} is computed from the folder on every request: every non-empty file but the two "_" files
above (paths relative, forward slashes, SHA-256 lower-case hex), plus one entry
"<folder>.bundle.zip" for each folder named in "bundles": a zip of that folder's files named by
their path under it, built with fixed times so its hash stays the same while the files do.
signedAt is the newest file time, so the manifest bytes change only when the profile does.
Profiles whose name starts with "자동설치_" are listed like any other (the installer's search
leaves them out itself). The center reads the folder on every request: no restart is needed.
"""
import base64, difflib, hashlib, io, json, os, re, zipfile

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding

HERE = os.path.dirname(os.path.abspath(__file__))
META = "_profile.json"
ENVELOPE = "_envelope.json"
KEY = ROOT = BLOBS = None


def normalize(text):
    return re.sub(r"\s+", " ", (text or "").strip()).upper()


def meta(folder):
    path = os.path.join(folder, META)
    data = {}
    if os.path.isfile(path):
        with open(path, encoding="utf-8-sig") as f:
            data = json.load(f)
    return {"name": data.get("name") or os.path.basename(folder), "version": int(data.get("version") or 1),
            "bundles": [b.strip("/") for b in data.get("bundles") or []]}


def profiles():
    if not os.path.isdir(ROOT):
        return []
    return [(pid, meta(os.path.join(ROOT, pid))) for pid in sorted(os.listdir(ROOT))
            if os.path.isdir(os.path.join(ROOT, pid))]


def files_of(folder):
    """(relative path, full path) of every non-empty profile file, sorted."""
    out = []
    for base, dirs, names in os.walk(folder):
        for name in names:
            full = os.path.join(base, name)
            rel = os.path.relpath(full, folder).replace(os.sep, "/")
            if rel not in (META, ENVELOPE) and os.path.getsize(full) > 0:
                out.append((rel, full))
    return sorted(out)


def bundle_bytes(files, prefix):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for rel, full in files:
            if rel.startswith(prefix + "/"):
                info = zipfile.ZipInfo(rel[len(prefix) + 1:], date_time=(2020, 1, 1, 0, 0, 0))
                info.compress_type = zipfile.ZIP_DEFLATED
                with open(full, "rb") as f:
                    z.writestr(info, f.read())
    return buf.getvalue()


def build(pid):
    """Manifest dict and {hash: bytes-or-path} for the profile, or None when there is none."""
    folder = os.path.join(ROOT, pid)
    if not pid or "/" in pid or "\\" in pid or pid.startswith(".") or not os.path.isdir(folder):
        return None
    m = meta(folder)
    files = files_of(folder)
    entries, blobs = [], {}
    for rel, full in files:
        with open(full, "rb") as f:
            h = hashlib.sha256(f.read()).hexdigest()
        entries.append({"path": rel, "hash": h, "size": os.path.getsize(full)})
        blobs[h] = full
    for prefix in m["bundles"]:
        body = bundle_bytes(files, prefix)
        h = hashlib.sha256(body).hexdigest()
        entries.append({"path": prefix + ".bundle.zip", "hash": h, "size": len(body)})
        blobs[h] = body
    newest = max([os.path.getmtime(full) for _, full in files] or [0])
    manifest = {"type": "TeldaTia.Profile.v1", "id": pid, "name": m["name"], "version": m["version"],
                "signedAt": int(newest * 1000), "files": entries}
    return manifest, blobs


def item(pid, m):
    return {"id": pid, "name": m["name"], "version": m["version"]}


def search(req):
    q = normalize(req.query.get("q"))
    if not q:
        return 400, {"error": "검색어가 없습니다."}
    return 200, {"profiles": [item(pid, m) for pid, m in profiles() if q in normalize(m["name"])]}


def similar(req):
    q = normalize(req.query.get("q"))
    if not q:
        return 400, {"error": "검색어가 없습니다."}
    return 200, {"profiles": [item(pid, m) for pid, m in profiles()
                              if difflib.SequenceMatcher(None, q, normalize(m["name"])).ratio() >= 0.5]}


def get(req):
    pid = req.query.get("id", "")
    built = build(pid)
    if built is None:
        return 404, {"error": "프로필이 없습니다."}
    stored = os.path.join(ROOT, pid, ENVELOPE)
    if os.path.isfile(stored):
        with open(stored, encoding="utf-8-sig") as f:
            return 200, json.load(f)
    payload = json.dumps(built[0], ensure_ascii=False).encode("utf-8")
    signature = KEY.sign(payload, padding.PKCS1v15(), hashes.SHA256())
    return 200, {"Signer": "NAS.Profile.v1", "Payload": base64.b64encode(payload).decode(),
                 "Signature": base64.b64encode(signature).decode(), "Authorization": None}


def blob(req):
    built = build(req.query.get("id", ""))
    if built is None:
        return 404, {"error": "프로필이 없습니다."}
    h = req.query.get("hash", "")
    found = built[1].get(h)
    if found is None:
        return 404, {"error": "파일이 없습니다."}
    if os.path.isfile(os.path.join(BLOBS, h)):
        found = os.path.join(BLOBS, h)
    if isinstance(found, str):
        with open(found, "rb") as f:
            found = f.read()
    return 200, found


def register(route, data):
    global KEY, ROOT, BLOBS
    ROOT, BLOBS = os.path.join(data, "profiles"), os.path.join(data, "blobs")
    with open(os.path.join(HERE, "profile-key.pem"), "rb") as f:
        KEY = serialization.load_pem_private_key(f.read(), password=None)
    route("GET", "/api/profiles/search", search)
    route("GET", "/api/profiles/similar", similar)
    route("GET", "/api/profiles/get", get)
    route("GET", "/api/profiles/blob", blob)
