#!/usr/bin/env bash
# Start: builds everything, publishes a sample release (the app stand-in as Medusa.exe, MedusaSetup.exe
# with the WScript.Shell stand-in under _internal/assets/, a data file of several objects) to the release
# site stand-in, serves it on 127.0.0.1:$MEDUSA_PORT in the background and starts MedusaSetup.exe under
# Mono from a download folder with the arguments given.
set -eu
top=$(cd "$(dirname "$0")/.." && pwd); work=${MEDUSA_WORK:-/tmp/emevra}; port=${MEDUSA_PORT:-8765}; bin=bin/Debug/net48
dotnet build "$top/MedusaSetup.slnx" -nologo -v q >/dev/null
rm -rf "$work/release"; mkdir -p "$work/release/_internal/assets" "$work/download"
cp "$top/stubs/App/$bin/Medusa.exe" "$work/release/"
cp "$top/src/$bin/MedusaSetup.exe" "$top/stubs/WScriptShell/$bin/WScriptShell.dll" "$work/release/_internal/assets/"
cp "$top/src/$bin/MedusaSetup.exe" "$top/stubs/WScriptShell/$bin/WScriptShell.dll" "$work/download/"
head -c 300000 /dev/urandom > "$work/release/data.bin"
mono "$top/stubs/ReleaseSite/$bin/ReleaseSite.exe" publish "$work/release" "$work/site" "${MEDUSA_BUILD:-1}" "1.0.${MEDUSA_BUILD:-1}"
pkill -f "ReleaseSite.exe serve" || true
nohup mono "$top/stubs/ReleaseSite/$bin/ReleaseSite.exe" serve "$work/site" "$port" >"$work/site.log" 2>&1 &
export MEDUSA_RELEASE_SITES="http://127.0.0.1:$port/1/ http://127.0.0.1:$port/2/ http://127.0.0.1:$port/3/"
export MEDUSA_RELEASE_KEY="$(cat "$work/site/public.xml")"
sleep 1
exec mono "$work/download/MedusaSetup.exe" "$@"
