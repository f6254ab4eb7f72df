#!/usr/bin/env bash
# Starts the licence server stand-in on 127.0.0.1:8787, points ServerUrl in state.json at it, then
# runs PhraseLooper under Mono; the stand-in stops when the program closes.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q PhraseLooper.slnx >/dev/null
url="http://127.0.0.1:8787/"
mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe "$url" &
server=$!
trap 'kill $server' EXIT
state="${XDG_CONFIG_HOME:-$HOME/.config}/PhraseLooper/state.json"
mkdir -p "$(dirname "$state")"
if [ -f "$state" ] && grep -q '"ServerUrl"' "$state"; then
  sed -i "s#\"ServerUrl\": *\"[^\"]*\"#\"ServerUrl\": \"$url\"#" "$state"
else
  echo "{ \"ServerUrl\": \"$url\" }" > "$state"
fi
MONO_IOMAP=all mono src/bin/Debug/net48/PhraseLooper.exe
