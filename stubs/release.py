#!/usr/bin/env python3
# Stand-in update site's release tool: writes release.json, listing every file of FOLDER, and
# release.sig, its RSA PKCS#1 v1.5 SHA-256 signature with the stand-in key release-key.xml.
# Usage: release.py FOLDER [VERSION]
import base64, hashlib, json, os, re, sys

def encoded(data, size):
    digest = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(data).digest()
    return int.from_bytes(b"\x00\x01" + b"\xff" * (size - 3 - len(digest)) + b"\x00" + digest, "big")

if __name__ == "__main__":
    folder, files = sys.argv[1], []
    for base, dirs, names in sorted(os.walk(folder)):
        for name in sorted(names):
            rel = os.path.relpath(os.path.join(base, name), folder).replace(os.sep, "/")
            if rel not in ("release.json", "release.sig"):
                data = open(os.path.join(folder, rel), "rb").read()
                files.append({"path": rel, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)})
    catalog = json.dumps({"version": sys.argv[2] if len(sys.argv) > 2 else "2026.10.23.1", "fileCount": len(files), "files": files}).encode()
    key = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "release-key.xml")).read()
    n, d = (int.from_bytes(base64.b64decode(re.search("<%s>(.*?)</%s>" % (t, t), key).group(1)), "big") for t in ("Modulus", "D"))
    size = (n.bit_length() + 7) // 8
    open(os.path.join(folder, "release.json"), "wb").write(catalog)
    open(os.path.join(folder, "release.sig"), "wb").write(pow(encoded(catalog, size), d, n).to_bytes(size, "big"))
