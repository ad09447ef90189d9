#!/usr/bin/env bash
# Starts Rallavik on this Linux machine with its stand-ins (see README.md):
#   ./run.sh [program flags]
# With no display it starts Xvfb on $RALLAVIK_DISPLAY (default :77), a DBus session, openbox, xcompmgr and xfce4-panel (whose tray hosts
# the program's icon); then the cloud stand-in on 127.0.0.1:5199, TextTarget (the application that
# is dictated into), and the program with the RALLAVIK_ variables pointing at the stand-in.
# Logs, TextTarget's file and the stand-in server's accounts go to $RALLAVIK_RUN_DIR (default /tmp/rallavik-run).
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=${RALLAVIK_RUN_DIR:-/tmp/rallavik-run}
port=${RALLAVIK_PORT:-5199}
mkdir -p "$run"

dotnet build Rallavik.sln -v q -nologo >"$run/build.log" || { cat "$run/build.log"; exit 1; }

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=${RALLAVIK_DISPLAY:-:77}
  Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >"$run/xvfb.log" 2>&1 & pids+=($!)
  sleep 1
  eval "$(dbus-launch --sh-syntax)"
  pids+=("$DBUS_SESSION_BUS_PID")
  openbox >"$run/openbox.log" 2>&1 & pids+=($!)
  # A compositor, as Windows always has: without one X ignores window opacity, and the floater,
  # kept shown at opacity 0 between dictations, would sit on the screen as a black square.
  xcompmgr >"$run/xcompmgr.log" 2>&1 & pids+=($!)
  xfce4-panel >"$run/panel.log" 2>&1 & pids+=($!)
fi

dotnet stubs/server/bin/Debug/net10.0/Rallavik.StubServer.dll --urls "http://127.0.0.1:$port" --state "$run/server-state.json" \
  >"$run/server.log" 2>&1 & pids+=($!)
for _ in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2; done

export RALLAVIK_API_URL="http://127.0.0.1:$port"
export RALLAVIK_WEB_URL="http://127.0.0.1:$port"
export RALLAVIK_WS_URL="ws://127.0.0.1:$port/transcription"
export RALLAVIK_PROVIDER_URL="http://127.0.0.1:$port/providers"
export RALLAVIK_TEXTTARGET_FILE="${RALLAVIK_TEXTTARGET_FILE:-$run/texttarget.json}"
export PATH="$root/stubs/bin:$PATH"

dotnet stubs/TextTarget/bin/Debug/net10.0/TextTarget.dll >"$run/texttarget.log" 2>&1 & pids+=($!)
sleep 2

echo "Rallavik is starting on $DISPLAY; its log is src/bin/Debug/net10.0/rallavik.log"
dotnet src/bin/Debug/net10.0/Rallavik.Windows.dll "$@"
