#!/usr/bin/env bash
# Starts gatitles off Windows (Mono, X11) with its stand-ins: builds the program and the
# translation stand-in server, runs the server on 127.0.0.1:8765 and the program on the current
# DISPLAY with MONO_CONFIG and GATITLES_TRANSLATION_HOST; the server stops when the program ends.
# Arguments (e.g. --minimized) go to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
dotnet build stubs/TranslationServer -nologo -v q
mono stubs/TranslationServer/bin/Debug/net48/TranslationServer.exe --port 8765 &
server=$!
trap 'kill $server' EXIT
out=$PWD/src/bin/Debug/net48
MONO_CONFIG=$out/Gatitles.mono.config GATITLES_TRANSLATION_HOST=http://127.0.0.1:8765 mono "$out/Gatitles.exe" "$@"
