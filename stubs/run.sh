#!/usr/bin/env bash
# Builds the program and the stand-ins, starts the stand-in cloud server on 127.0.0.1:5080 and starts
# the program with stubs/appsettings.Local.json. Extra arguments go to the program; Ctrl+C ends both.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build CylaniaTranslator.slnx
stubs/NativeSdk/build.sh
mkdir -p stubs/run/speaker
[ -f stubs/run/microphone.wav ] || espeak-ng -w stubs/run/microphone.wav "hello world"
dotnet stubs/CloudServer/bin/Debug/net10.0/CloudServer.dll --urls http://127.0.0.1:5080 &
server=$!
trap 'kill $server' EXIT
until curl -s -o /dev/null http://127.0.0.1:5080/; do sleep 0.3; done
dotnet src/Cylania.Translator.Desktop.Host/bin/Debug/net10.0/Cylania.Translator.Desktop.Host.dll --SettingsFile stubs/appsettings.Local.json "$@"
