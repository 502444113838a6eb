#!/usr/bin/env bash
# Builds everything, then runs the xunit tests under Mono inside xvfb-run with two screens joined
# by Xinerama. The runner's summary line is printed as it comes; .ci/run turns it into its own.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/build.sh
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
export SCANRECEIVER_KEYLOG="$home/keys.log"
export PATH="$PWD/stubs/netsh:$PATH"
export MONO_WINFORMS_XIM_STYLE=disabled
HOME="$home" xvfb-run -a -s "+xinerama -screen 0 1920x1080x24 -screen 1 1920x1080x24" \
  mono "$runner" tests/ScanReceiver.Tests/bin/Debug/net48/ScanReceiver.Tests.dll -noshadow -parallel none "$@"
