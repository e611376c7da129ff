#!/usr/bin/env bash
# Makes a release of this project's server for the release-server stand-in, from the built tree
# (run "dotnet build Backend.slnx" first): a single-file build of the server with its Plugins for
# this machine's platform (Linux_AArch64 on aarch64, else Linux_x86_64), zipped as
# <folder>/AMP/Mainline/<build>/AMP_<platform>.zip, and the manifest <folder>/manifest/<platform>.json that lists it.
# Usage: make-release.sh <folder> [version]   (version defaults to 1.0.0.0)
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
folder="$(mkdir -p "$1" && cd "$1" && pwd)"
version="${2:-1.0.0.0}"
build="$(sed -n 's/.*BuildNumber = "\(.*\)";.*/\1/p' "$root/SylaLor/src/Build.cs")"
case "$(uname -m)" in aarch64|arm64) rid=linux-arm64 platform=Linux_AArch64 ;; *) rid=linux-x64 platform=Linux_x86_64 ;; esac
work="$(mktemp -d)"
dotnet publish "$root/SylaLor/SylaLor.csproj" -c Release -r $rid --self-contained false -p:PublishSingleFile=true -o "$work/server" > "$work/publish.log" || { cat "$work/publish.log"; exit 1; }
cp -r "$root/SylaLor/bin/Debug/net10.0/Plugins" "$work/server/"
mkdir -p "$folder/AMP/Mainline/$build" "$folder/manifest"
python3 - "$work/server" "$folder/AMP/Mainline/$build/AMP_$platform.zip" <<'PY'
import os, sys, zipfile
source, target = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(target, 'w', zipfile.ZIP_DEFLATED) as archive:
    for base, _, files in os.walk(source):
        for name in files:
            path = os.path.join(base, name)
            archive.write(path, os.path.relpath(path, source))
PY
cat > "$folder/manifest/$platform.json" <<JSON
{"Streams": {"Mainline": {"MinimumVersion": "$version", "Versions": [
  {"Version": "$version", "LatestBuild": "$build", "Platform": "$platform", "Builds": [{"BuildNumber": "$build"}]}]}}}
JSON
rm -rf "$work"
echo "$folder/AMP/Mainline/$build/AMP_$platform.zip"
