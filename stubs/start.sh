#!/bin/bash
# Starts the program here as a user would: the stand-ins installed, an X display (Xvfb :99) unless
# DISPLAY is set, the stub server on 127.0.0.1:$EZAN_STUB_PORT (8765) over a data folder made by
# make-data.py, and config.json pointed at it. Give HOME a folder of its own:
#   HOME=/tmp/ezan-home bash stubs/start.sh [--shot | --update-test]
set -e
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/install.sh"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
  Xvfb :99 -noreset -screen 0 1600x1000x24 >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:99
  sleep 1
fi
port=${EZAN_STUB_PORT:-8765}
data=${EZAN_STUB_DATA:-/tmp/ezan-stub-data}
[ -d "$data" ] || python3 "$here/make-data.py" "$data" >/dev/null
# Slowed file bodies, so that "İptal" can be clicked in the middle of a download.
python3 "$here/server.py" --data "$data" --port "$port" --rate "${EZAN_STUB_RATE:-200000}" & pids+=($!)
python3 - "$port" <<'PY'
import json, os, sys
path = os.path.expanduser("~/Library/Application Support/EzanVakti/config.json")
os.makedirs(os.path.dirname(path), exist_ok=True)
config = json.load(open(path, encoding="utf-8")) if os.path.exists(path) else {}
base = "http://127.0.0.1:" + sys.argv[1]
config.update(IpLocationUrl=base + "/ip", PackServerUrl=base + "/packs", UpdateFeedUrl=base + "/update.json")
json.dump(config, open(path, "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY
dotnet run --project "$here/../src" -- "$@"
