#!/usr/bin/env bash
# Builds the receiver, its stand-ins and its tests (Debug, net48) with the .NET SDK.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ScanReceiver.Tests/ScanReceiver.Tests.csproj -nologo -v q -clp:ErrorsOnly
