#!/usr/bin/env bash
# Stand-in for the update server's content: the stand-in game, zipped and split into two parts, and
# DIR/manifest.json. Usage: feed.sh DIR VERSION [LAUNCHER_EXE LAUNCHER_VERSION]
set -euo pipefail
mkdir -p "$1"
d=$(cd "$1" && pwd) v=$2 t=$(mktemp -d)
mcs -out:"$t/FreightTrain.exe" "$(dirname "$0")/FreightTrain.cs"
(cd "$t" && python3 -m zipfile -c "$d/game.zip" FreightTrain.exe)
split -n 2 "$d/game.zip" "$d/game.zip.part"
size() { stat -c %s "$d/$1"; }
sha() { sha256sum "$1" | cut -c1-64; }
l=
if [ $# -ge 4 ]; then
  cp "$3" "$d/launcher.exe"
  l=",\"launcher\":{\"version\":\"$4\",\"file\":\"launcher.exe\",\"sha256\":\"$(sha "$3")\"}"
fi
cat > "$d/manifest.json" <<JSON
{"version":"$v","file":"game.zip","sha256":"$(sha "$d/game.zip")","date":"$(date +%F)","size":$(size game.zip),
"notes":["Freight Train $v: the stand-in game of stubs/feed.sh."],
"parts":[{"file":"game.zip.partaa","size":$(size game.zip.partaa)},{"file":"game.zip.partab","size":$(size game.zip.partab)}]$l}
JSON
rm -r "$t"
