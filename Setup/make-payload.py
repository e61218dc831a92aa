#!/usr/bin/env python3
"""Builds Setup's embedded payload.zip from ObroFen's build output: ObroFen.exe with its DLLs and
.config, Register-Install.ps1, runtime/node.exe (the Node.js runtime of this machine) and
payload-hashes.json (relative path -> SHA-256 hex of every other file). File entries only."""
import hashlib, json, os, shutil, sys, zipfile

source, target = sys.argv[1], sys.argv[2]
here = os.path.dirname(os.path.abspath(__file__))
files = {n: os.path.join(source, n) for n in sorted(os.listdir(source)) if n.endswith((".exe", ".dll", ".config", ".ico")) and os.path.isfile(os.path.join(source, n))}
if "ObroFen.exe" not in files: sys.exit("make-payload: build ObroFen first (no ObroFen.exe in " + source + ")")
files["Register-Install.ps1"] = os.path.join(here, "Register-Install.ps1")
node = shutil.which("node")
if not node: sys.exit("make-payload: the Node.js runtime (node) is needed for runtime/node.exe; install the nodejs package")
files["runtime/node.exe"] = node

def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""): h.update(block)
    return h.hexdigest()

os.makedirs(os.path.dirname(os.path.abspath(target)), exist_ok=True)
with zipfile.ZipFile(target + ".tmp", "w", zipfile.ZIP_DEFLATED) as z:
    for name, path in files.items(): z.write(path, name)
    z.writestr("payload-hashes.json", json.dumps({name: sha256(path) for name, path in files.items()}, indent=1))
os.replace(target + ".tmp", target)
