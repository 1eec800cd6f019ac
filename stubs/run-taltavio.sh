#!/usr/bin/env bash
# Starts TALTAVIO on this machine with its stand-ins: the GestaAuth sign-in stand-in on
# 127.0.0.1:$AUTH_PORT, the WindowsHost settings pointed into $STANDIN_HOME, and the window under
# Xvfb (xvfb-run, from Debian's xvfb package). Folders open through xdg-open (xdg-utils) in pcmanfm.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=()
command -v xvfb-run >/dev/null || missing+=(xvfb)
command -v xdg-open >/dev/null || missing+=(xdg-utils)
command -v pcmanfm >/dev/null || missing+=(pcmanfm)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi
AUTH_PORT="${AUTH_PORT:-5077}"
STANDIN_HOME="${STANDIN_HOME:-/tmp/taltavio-standin}"
mkdir -p "$STANDIN_HOME/data"
[ -f "$STANDIN_HOME/accounts.json" ] || cp stubs/GestaAuth/accounts.json "$STANDIN_HOME/accounts.json"
# The local data folder must exist, or .NET reports no LocalApplicationData.
export XDG_DATA_HOME="${XDG_DATA_HOME:-$STANDIN_HOME/data}"
export TALTAVIO_AUTH_URL="http://127.0.0.1:$AUTH_PORT/auth"
export TALTAVIO_STANDIN_MEDIA_SESSIONS="${TALTAVIO_STANDIN_MEDIA_SESSIONS:-$STANDIN_HOME/sessions.json}"
export TALTAVIO_STANDIN_AUDIO_CAPTURE="${TALTAVIO_STANDIN_AUDIO_CAPTURE:-$STANDIN_HOME/capture}"
export TALTAVIO_STANDIN_NOTIFICATIONS="${TALTAVIO_STANDIN_NOTIFICATIONS:-$STANDIN_HOME/notifications.log}"
dotnet build stubs/GestaAuth -v q -nologo >/dev/null
dotnet stubs/GestaAuth/bin/Debug/net10.0/GestaAuth.dll "$AUTH_PORT" "$STANDIN_HOME/accounts.json" > "$STANDIN_HOME/gestaauth.log" 2>&1 &
AUTH_PID=$!
trap 'kill $AUTH_PID 2>/dev/null || true' EXIT
if [ -n "${DISPLAY:-}" ]; then
  dotnet run --project TaltaVio.Desktop -f net10.0 -- "$@"
else
  xvfb-run -a dotnet run --project TaltaVio.Desktop -f net10.0 -- "$@"
fi
