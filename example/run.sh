#!/usr/bin/env bash
# The start: builds, lays out the working folder example/work with the settings file under its
# Windows name, starts the guest-card server stand-in on 127.0.0.1:8090 and runs the gate host
# stand-in (checkpoint 1) on this terminal. Usage: bash example/run.sh [settings file]
set -e
cfg=$(realpath "${1:-$(dirname "$0")/../src/CcGuestCardSetting.cfg}")
cd "$(dirname "$0")/.."
top=$PWD
dotnet build -nologo -v q example/GateHost
dotnet build -nologo -v q stubs/GuestCardServer

mkdir -p example/work
cd example/work
cp "$cfg" 'c:\skidata\bin\CcGuestCardSetting.cfg'
logDir=$(sed -n 's:.*<LogDirectory>\(.*\)</LogDirectory>.*:\1:p' "$cfg")
[ -z "$logDir" ] || mkdir -p "$logDir"

mono "$top/stubs/GuestCardServer/bin/Debug/net48/GuestCardServer.exe" http://127.0.0.1:8090/ "$top/stubs/GuestCardServer/guestcards.txt" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
mono "$top/example/GateHost/bin/Debug/net48/GateHost.exe" 1
