#!/usr/bin/env bash
# Builds the receiver and starts it under Mono on a new X display (default :99) with two 1920x1080
# screens side by side joined by Xinerama, a window manager (openbox) and a system tray (trayer) for
# hiding to the tray, and the Windows-desktop and netsh stand-ins in place.
# Typed keys go to the key log ($SCANRECEIVER_KEYLOG, default /tmp/scanreceiver-keys.log).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/build.sh
display="${DISPLAY_NUMBER:-:99}"
export DISPLAY=":${display#:}"
if ! xdpyinfo -display "$DISPLAY" >/dev/null 2>&1; then
  # Xvfb puts every Xinerama screen at 0,0; Xephyr, nested in a plain Xvfb, places the second
  # screen beside the first with -origin.
  host=":$(( ${display#:} + 100 ))"
  Xvfb "$host" -screen 0 3840x1080x24 >/dev/null 2>&1 &
  sleep 1
  DISPLAY="$host" Xephyr "$DISPLAY" +xinerama -screen 1920x1080 -origin 1920,0 -screen 1920x1080 >/dev/null 2>&1 &
  sleep 2
  openbox >/dev/null 2>&1 &
  trayer --edge bottom --align right --widthtype request --height 24 >/dev/null 2>&1 &
  sleep 1
fi
export SCANRECEIVER_KEYLOG="${SCANRECEIVER_KEYLOG:-/tmp/scanreceiver-keys.log}"
export PATH="$PWD/stubs/netsh:$PATH"
# Lets typed keys reach text boxes without an input method under Xvfb.
export MONO_WINFORMS_XIM_STYLE=disabled
# Relative paths (the default signature folder is a Windows path) resolve in the build output.
cd src/bin/Debug/net48
exec mono ScanReceiver.exe
