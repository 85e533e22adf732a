#!/usr/bin/env python3
# Stand-in for a published MIRINOR app release: packages a folder as a newer version and writes the
# release description AppUpdate reads, signed with a fresh stand-in key (never the release key).
"""Usage: publish.py OUT [--from FOLDER] [--version X.Y.Z] [--key-id trusted|own|unsigned]

Writes OUT/MIRINOR-OpenXR-FG-Switcher.release.json and OUT/MIRINOR-OpenXR-FG-Switcher-X.Y.Z.zip,
which the stand-in server serves under https://switcher-downloads.example/otherdata/tools/.
--key-id trusted (default) names the built-in release key, so the app ends in "Release signature
verification failed. Current app kept."; own and unsigned end in the untrusted-key message."""
import argparse, base64, hashlib, json, os, re, subprocess, tempfile, zipfile

PRODUCT = "MIRINOR-OpenXR-FG-Switcher"
BASE = "https://switcher-downloads.example/otherdata/tools/"
ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def read(path):
    with open(path, "rb") as file:
        return file.read()


def next_version():
    major, minor, _ = re.search(r"<Version>(\d+)\.(\d+)\.(\d+)</Version>", read(os.path.join(ROOT, "Directory.Build.props")).decode()).groups()
    return f"{major}.{int(minor) + 1}.0"


def publish(out, source, version, key_id="trusted", key=None):
    """Writes the package and its description to out; key is a PEM private key path (a fresh one when None)."""
    os.makedirs(out, exist_ok=True)
    package, files = os.path.join(out, f"{PRODUCT}-{version}.zip"), {}
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        for folder, _, names in os.walk(source):
            for name in names:
                relative = os.path.relpath(os.path.join(folder, name), source).replace(os.sep, "/")
                archive.write(os.path.join(folder, name), relative)
                files[relative] = sha256(read(os.path.join(folder, name)))
    data = read(package)
    # The exact messages ReleaseTrust.ReleaseMessage and InventoryMessage build.
    release = f"MIRINOROpenXrFgSwitcher release v1\n{PRODUCT}\n{version}\n{sha256(data)}\n{len(data)}\n".encode()
    inventory = (f"MIRINOROpenXrFgSwitcher inventory v1\n{PRODUCT}\n{version}\n" + "".join(f"{name}\0{files[name]}\n" for name in sorted(files))).encode()
    with tempfile.TemporaryDirectory() as temp:
        if key is None:
            key = os.path.join(temp, "stand-in.pem")
            subprocess.run(["openssl", "genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:2048", "-out", key], check=True, capture_output=True)
        def sign(message):
            if key_id == "unsigned":
                return ""
            return base64.b64encode(subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=message, check=True, capture_output=True).stdout).decode()
        if key_id == "trusted":
            xml = re.search(r'Xml = "([^"]*)"', read(os.path.join(ROOT, "Mirinor.Updater/src/ReleasePublicKey.cs")).decode()).group(1)
            identity = sha256(xml.encode())
        else:
            identity = sha256(subprocess.run(["openssl", "pkey", "-in", key, "-pubout", "-outform", "DER"], check=True, capture_output=True).stdout)
        description = {"product": PRODUCT, "version": version, "url": BASE + os.path.basename(package), "sha256": sha256(data), "size": len(data),
                       "files": files, "keyId": identity, "signature": sign(release), "inventorySignature": sign(inventory)}
    with open(os.path.join(out, f"{PRODUCT}.release.json"), "w") as file:
        json.dump(description, file, indent=2)
    return description


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("out")
    parser.add_argument("--from", dest="source", default=os.path.join(ROOT, "Mirinor.Switcher/bin/Debug/net48"))
    parser.add_argument("--version", default=None)
    parser.add_argument("--key-id", choices=["trusted", "own", "unsigned"], default="trusted")
    args = parser.parse_args()
    if not os.path.isdir(args.source):
        parser.error(f"no folder to package: {args.source} (build first)")
    publish(args.out, args.source, args.version or next_version(), args.key_id)
