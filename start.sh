#!/usr/bin/env bash
# Builds the launcher and the stand-ins, starts the stand-in server, then the launcher under Mono
# (under Xvfb when there is no display). Arguments go to the launcher (e.g. --classic).
set -euo pipefail
cd "$(dirname "$0")"
port="${ALNOVIO_PORT:-8787}"
out=src/bin/Debug/net48
dotnet build src/Launcher.csproj -v q -nologo
dotnet build stubs/Engine/Engine.csproj -v q -nologo -o "$out"
dotnet build stubs/LauncherServer/LauncherServer.csproj -v q -nologo
# A stand-in already running on the port (another start.sh) is shared, with its sessions.
if ! curl -s -o /dev/null "http://127.0.0.1:$port/api/launcher/online.php"; then
  mono stubs/LauncherServer/bin/Debug/net48/LauncherServer.exe --port "$port" &
  server=$!
  trap 'kill $server 2>/dev/null' EXIT
fi
export ALNOVIO_API="http://127.0.0.1:$port/api/launcher/" ALNOVIO_PORTAL="http://127.0.0.1:$port/api/launcher/" MONO_IOMAP=all
sleep 2
cd "$out"
if [ -n "${DISPLAY:-}" ]; then mono Launcher.exe "$@"; else xvfb-run -a -s "-screen 0 1400x900x24" mono Launcher.exe "$@"; fi
