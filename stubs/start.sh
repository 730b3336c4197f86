#!/bin/sh
# Запуск программы со стенд-ином устройства: сборка, стенд-ины устройства в фоне (USB —
# emulator-5554 на порту 5555; тот же телефон по Wi-Fi — 127.0.0.1:5601), стенд-ин scrcpy в
# папке tools рядом с программой, программа (под xvfb-run, если нет дисплея). Стенд-ины
# останавливаются, когда программа закрыта.
set -e
cd "$(dirname "$0")/.."
dotnet build LorroVel.sln -v q -nologo
STATE=$(mktemp -d)
adb kill-server >/dev/null 2>&1 || true
mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe 5555 "$STATE" &
USB=$!
sleep 1
mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe 5601 "$STATE" &
WIFI=$!
trap 'kill $USB $WIFI; adb kill-server; rm -rf "$STATE"' EXIT
adb start-server
mkdir -p src/bin/Debug/net48/tools
cp stubs/ScrcpyStandIn/bin/Debug/net48/scrcpy.exe src/bin/Debug/net48/tools/
if [ -n "$DISPLAY" ]; then
    mono src/bin/Debug/net48/LorroVel.exe
else
    xvfb-run -a mono src/bin/Debug/net48/LorroVel.exe
fi
