#!/usr/bin/env bash
# Makes a demo game web site (stand-in for the game's real site) for stubs/GameServer.
# Usage: bash stubs/make-demo-site.sh <siteDir> [newerLauncherExe]
# PORT (default 8080) and LOGIN_PORT (default 22001) must match the GameServer command line.
set -euo pipefail

SITE=${1:?usage: make-demo-site.sh <siteDir> [newerLauncherExe]}
NEWER=${2:-}
PORT=${PORT:-8080}
LOGIN_PORT=${LOGIN_PORT:-22001}
HERE=$(cd "$(dirname "$0")" && pwd)
ROOT="http://127.0.0.1:$PORT"

# The game stand-in, built if it is not there yet.
GAME=$(ls -t "$HERE"/Game/bin/*/net48/3KGame.exe 2>/dev/null | head -n 1 || true)
if [ -z "$GAME" ]; then
    dotnet build "$HERE/Game/Game.csproj" -c Release >/dev/null
    GAME="$HERE/Game/bin/Release/net48/3KGame.exe"
fi

mkdir -p "$SITE/api" "$SITE/files"
WORK=$(mktemp -d)
trap 'rm -rf "$WORK"' EXIT
cp "$GAME" "$WORK/3KGame.exe"
# Over 32 MiB, so the Updater splits it into lanes.
head -c $((33 * 1024 * 1024 + 12345)) /dev/urandom > "$WORK/SOLData.pak"

# One manifest entry per file, stored at files/<first 12 hex of sha256>/<name>.
ENTRIES=""
for NAME in 3KGame.exe SOLData.pak; do
    SHA=$(sha256sum "$WORK/$NAME" | cut -d' ' -f1)
    SIZE=$(stat -c %s "$WORK/$NAME")
    URL="files/${SHA:0:12}/$NAME"
    mkdir -p "$SITE/files/${SHA:0:12}"
    cp "$WORK/$NAME" "$SITE/$URL"
    [ -n "$ENTRIES" ] && ENTRIES="$ENTRIES,"
    ENTRIES="$ENTRIES
    {\"path\":\"$NAME\",\"url\":\"$URL\",\"sha256\":\"$SHA\",\"size\":$SIZE,\"once\":false}"
done

cat > "$SITE/manifest.json" <<EOF
{
  "version": "1.0.$(date +%Y%m%d%H%M)",
  "files": [$ENTRIES
  ],
  "dirs": [],
  "news": [
    {"title":"เปิดเซิร์ฟเวอร์ทดสอบแล้ว","date":"$(date +%d/%m/%Y)","url":"$ROOT/news/1.html","tag":"ข่าว"},
    {"title":"กิจกรรมเติมเงินรับไอเทมพิเศษ","date":"$(date +%d/%m/%Y)","url":"$ROOT/news/2.html","tag":"กิจกรรม"},
    {"title":"แก้ไขบั๊กและปรับสมดุลตัวละคร","date":"$(date +%d/%m/%Y)","url":"$ROOT/news/3.html","tag":"อัปเดต"}
  ],
  "notice": "เซิร์ฟเวอร์ทดสอบ",
  "website": "$ROOT/",
  "register": "$ROOT/register.html",
  "links": {"page":"$ROOT/page.html","group":"$ROOT/group.html","trade":"$ROOT/trade.html"},
  "onlineAdd": 25,
  "game": "3KGame.exe",
  "loginPort": $LOGIN_PORT
}
EOF

# Plain pages behind the links.
mkdir -p "$SITE/news"
for P in index register page group trade news/1 news/2 news/3; do
    printf '<!doctype html><meta charset="utf-8"><title>%s</title><p>%s</p>\n' "$P" "$P" > "$SITE/$P.html"
done

# Edit these two while the launcher runs: online false = server off, on true = maintenance.
echo '{"online":true,"players":42}' > "$SITE/api/status.php"
echo '{"on":false,"message":"ปิดปรับปรุงเซิร์ฟเวอร์ชั่วคราว","eta":"18:00 น."}' > "$SITE/api/maint.php"
echo 'gm:gm1234' > "$SITE/gm_accounts.txt"

# The launcher's own update, only when a newer build is given.
if [ -n "$NEWER" ]; then
    mkdir -p "$SITE/launcher"
    cp "$NEWER" "$SITE/launcher/K3Legacy.exe"
    LSHA=$(sha256sum "$NEWER" | cut -d' ' -f1)
    LSIZE=$(stat -c %s "$NEWER")
    # The build is the revision of the assembly version (.ver a:b:c:REV); BUILD overrides it.
    LBUILD=${BUILD:-$(ikdasm "$NEWER" 2>/dev/null | awk '/^\.assembly [A-Za-z0-9_.]*$/ { a = 1 } a && $1 == ".ver" { split($2, v, ":"); print v[4]; exit }' || true)}
    [ -n "$LBUILD" ] || { echo "cannot read the build of $NEWER; set BUILD=<revision>" >&2; exit 1; }
    cat > "$SITE/launcher_legacy.json" <<EOF
{"version":$LBUILD,"size":$LSIZE,"sha256":"$LSHA","url":"launcher/K3Legacy.exe","notice":"มีตัวเปิดเกมรุ่นใหม่ (build $LBUILD)","notice_id":$LBUILD}
EOF
fi

echo "demo site ready in $SITE (serve it with: mono stubs/GameServer/bin/Release/net48/GameServer.exe $SITE $PORT --login $LOGIN_PORT --tunnel-port 80)"
