#!/usr/bin/env bash
# Starts SL-Wide Telemetrie here under Mono with the stand-ins of this folder: the live-map API
# (liveserver.py), the game (game.py, with a convoy leader's client) and Discord (discord.py).
# Usage: bash stubs/start.sh [program arguments, e.g. --minimized]
# RUN (default /tmp/ixrano-run) holds the build, the documents and settings folders and the logs;
# PORT (default 8765) is the stand-in API's port on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
RUN=${RUN:-/tmp/ixrano-run}; PORT=${PORT:-8765}
mkdir -p "$RUN/home" "$RUN/config" "$RUN/xdg"
dotnet build src -c Release -o "$RUN/app" -nologo -v q
# the update the stand-in offers is this same build (stubs/update is not in git)
mkdir -p stubs/update && cp "$RUN/app/IxraNo.exe" stubs/update/IxraNo.exe

export HOME="$RUN/home" XDG_CONFIG_HOME="$RUN/config" XDG_RUNTIME_DIR="$RUN/xdg" MONO_IOMAP=all
export IXRANO_FAKE_TELEMETRY="$RUN/telemetry.bin"
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
python3 stubs/liveserver.py "$PORT" > "$RUN/liveserver.log" 2>&1 &
python3 stubs/discord.py > "$RUN/discord.log" 2>&1 &
python3 stubs/game.py "$RUN" --leader "http://127.0.0.1:$PORT" "Konvoi Leiter" SLW-4711 > "$RUN/game.log" 2>&1 &
until [ -s "$RUN/game.log" ]; do sleep 0.2; done

# point the program at the stand-ins, as "Server-Adresse …" and "Auswählen" would; the offered
# update is this same build, so automatic updates start off (else every start would update again)
python3 - "$RUN/config/SL-Wide Telemetrie/settings.json" "http://127.0.0.1:$PORT" "$(head -1 "$RUN/game.log")" <<'EOF'
import json, os, sys
path, url, game = sys.argv[1:]
s = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {"AutoUpdate": False}
s.update(ServerUrl=url, GamePath=game)
os.makedirs(os.path.dirname(path), exist_ok=True)
json.dump(s, open(path, "w", encoding="utf-8"))
EOF
echo "Logs in $RUN: liveserver.log, game.log, discord.log; Sitzungs-ID SLW-4711"

# after an update the program restarts itself: wait for that process too
run() { mono "$RUN/app/IxraNo.exe" "$@" || true; while pgrep -f "$RUN/app/IxraNo.exe" > /dev/null; do sleep 1; done; }
export -f run; export RUN
if [ -n "${DISPLAY:-}" ]; then run "$@"; else xvfb-run -a -s "-screen 0 1280x900x24" bash -c 'run "$@"' run "$@"; fi
