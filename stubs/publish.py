#!/usr/bin/env python3
"""Publishes a release into the folder that stubs/server serves, standing in for the publisher of the
real download servers. It makes the app tree (the app stand-in, resources/app with package.json and
offline-studio.json, a few more files, and runtime/engine.bin outside resources/app as a probe), the
full package studio-full/CylaVik-Voice-Studio-Offline-<version>.zip (the installer stand-in under the
setup's name, and studio-runtime.zip of the tree), and the feed CylaVik-Voice-Studio-stable.json.
A full release also puts the full package at assets/downloads/. A component delivery puts there
instead the component package of the same name (setup/ built for its list, and the list
studio-runtime.zip holding plan.json), and each file of the tree as studio-parts/<sha>.bin.
Usage: python3 stubs/publish.py VERSION [--components] [--revision REV] [--root /srv/cylavik]"""
import argparse, hashlib, json, os, shutil, subprocess, zipfile

args = argparse.ArgumentParser()
args.add_argument("version")
args.add_argument("--components", action="store_true")
args.add_argument("--revision", default="voice-model-1")
args.add_argument("--root", default="/srv/cylavik")
args = args.parse_args()
repo = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
downloads = os.path.join(args.root, "assets", "downloads")
work = os.path.join(args.root, "work", args.version)
tree = os.path.join(work, "tree")
name = "CylaVik-Voice-Studio-Offline-%s.zip" % args.version
setup = "CylaVik-Voice-Studio-Setup-%s.exe" % args.version
shutil.rmtree(work, ignore_errors=True)
for folder in ("studio-full", "studio-parts"):
    os.makedirs(os.path.join(downloads, folder), exist_ok=True)

def write(path, data):
    path = os.path.join(tree, path)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data.encode() if isinstance(data, str) else data)

def record(file, **more):
    with open(file, "rb") as f:
        data = f.read()
    return dict(more, sha=hashlib.sha256(data).hexdigest(), size=len(data))

def package(path, files):
    with zipfile.ZipFile(path, "w") as z:
        for arcname, file in files:
            z.write(file, arcname)

def build(project, out, *more):
    subprocess.run(["dotnet", "build", os.path.join(repo, project), "-c", "Release", "-nologo", "-v", "q", "-o", out,
                    "-p:IntermediateOutputPath=" + os.path.join(out, "obj", "")] + list(more), check=True, stdout=subprocess.DEVNULL)

write("resources/app/package.json", json.dumps({"name": "cylavik-voice-studio", "version": args.version}))
write("resources/app/offline-studio.json", json.dumps({"modelRevision": args.revision}))
write("resources/app/index.html", "<!doctype html><title>CylaVik Voice Studio</title>\n")
write("resources/app/voices/default.json", json.dumps({"voice": "default", "rate": 48000}))
write("runtime/engine.bin", bytes(range(256)) * 64)
subprocess.run(["cc", "-o", os.path.join(tree, "CylaVik Voice Studio.exe"), os.path.join(repo, "stubs", "app.c")], check=True)
files = sorted(os.path.relpath(os.path.join(d, f), tree).replace(os.sep, "/")
               for d, _, names in os.walk(tree) for f in names)
runtime = os.path.join(work, "studio-runtime.zip")
package(runtime, [(f, os.path.join(tree, f)) for f in files])
build("stubs/installer/Installer.csproj", os.path.join(work, "installer"))
full = os.path.join(downloads, "studio-full", name)
package(full, [(setup, os.path.join(work, "installer", "Installer.exe")), ("studio-runtime.zip", runtime)])
feed = record(full, version=args.version, name=name)
if args.components:
    parts = {f: record(os.path.join(tree, f)) for f in files}
    plan = {"full": feed, "revision": args.revision, "probes": [dict(parts["runtime/engine.bin"], path="runtime/engine.bin")],
            "app": [dict(parts[f], path=f[len("resources/app/"):]) for f in files if f.startswith("resources/app/")]}
    for f in files:
        shutil.copy(os.path.join(tree, f), os.path.join(downloads, "studio-parts", parts[f]["sha"] + ".bin"))
    os.makedirs(os.path.join(work, "list"))
    with open(os.path.join(work, "list", "plan.json"), "w") as f:
        json.dump(plan, f)
    runtime = os.path.join(work, "list", "studio-runtime.zip")
    package(runtime, [("plan.json", os.path.join(work, "list", "plan.json"))])
    build("setup/Setup.csproj", os.path.join(work, "setup"), "-p:Plan=" + runtime)
    package(os.path.join(downloads, name), [(setup, os.path.join(work, "setup", "Setup.exe")), ("studio-runtime.zip", runtime)])
    feed = record(os.path.join(downloads, name), version=args.version, name=name, delivery="components-v1")
else:
    shutil.copy(full, os.path.join(downloads, name))
with open(os.path.join(downloads, "CylaVik-Voice-Studio-stable.json"), "w") as f:
    json.dump(feed, f)
print("published", args.version, "to", downloads)
