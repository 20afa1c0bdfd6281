"""Shared part of the Windows program stand-ins in this folder (explorer.exe, notepad.exe,
msiexec.exe, powershell.exe): appends what the program was asked, one JSON line per call, to
<name>.log in the folder WINDOWS_RECORDS names (default /tmp/lannedor-stubs/windows), the same
record the cmd.exe stand-in keeps."""
import json, os, time


def record(name, args, **extra):
    entry = {"time": time.strftime("%Y-%m-%dT%H:%M:%S"), "args": args, "cwd": os.getcwd()}
    entry.update(extra)
    folder = os.environ.get("WINDOWS_RECORDS") or "/tmp/lannedor-stubs/windows"
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, name + ".log"), "a", encoding="utf-8") as f:
        f.write(json.dumps(entry, ensure_ascii=False) + "\n")
