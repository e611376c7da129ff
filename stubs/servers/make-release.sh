#!/usr/bin/env bash
# Makes a release of this project's server for the release-server stand-in, from the built tree
# (run "dotnet build Backend.slnx" first): a single-file build of the server with its Plugins,
# zipped as <folder>/AMP/Mainline/<build>/AMP_Linux_x86_64.zip, and the manifest
# <folder>/manifest/Linux_x86_64.json that lists it.
# Usage: make-release.sh <folder> [version]   (version defaults to 1.0.0.0)
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
folder="$(mkdir -p "$1" && cd "$1" && pwd)"
version="${2:-1.0.0.0}"
build="$(sed -n 's/.*BuildNumber = "\(.*\)";.*/\1/p' "$root/003_InstanceManagerCLI/src/SylaLor/Build.cs")"
work="$(mktemp -d)"
dotnet publish "$root/002_SylaLor/SylaLor.csproj" -c Release -r linux-x64 --self-contained false -p:PublishSingleFile=true -o "$work/server" > "$work/publish.log" || { cat "$work/publish.log"; exit 1; }
cp -r "$root/002_SylaLor/bin/Debug/net10.0/Plugins" "$work/server/"
mkdir -p "$folder/AMP/Mainline/$build" "$folder/manifest"
python3 - "$work/server" "$folder/AMP/Mainline/$build/AMP_Linux_x86_64.zip" <<'PY'
import os, sys, zipfile
source, target = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(target, 'w', zipfile.ZIP_DEFLATED) as archive:
    for base, _, files in os.walk(source):
        for name in files:
            path = os.path.join(base, name)
            archive.write(path, os.path.relpath(path, source))
PY
cat > "$folder/manifest/Linux_x86_64.json" <<JSON
{"Streams": {"Mainline": {"MinimumVersion": "$version", "Versions": [
  {"Version": "$version", "LatestBuild": "$build", "Platform": "Linux_x86_64", "Builds": [{"BuildNumber": "$build"}]}]}}}
JSON
rm -rf "$work"
echo "$folder/AMP/Mainline/$build/AMP_Linux_x86_64.zip"
