#!/usr/bin/env bash
# Publishes mde-remote self-contained for linux-x64 where the service looks for it
# (RemoteAgentBinary.DefaultLocalPath: <service output>/Binaries/remote/linux-x64/mde-remote).
# Usage: publish-linux-x64.sh [service output folder]   (default: the service's Debug output)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/../MdExplorer.Service/bin/Debug/net10.0}
dotnet publish "$here/MdExplorer.RemoteAgent.csproj" -c Release -r linux-x64 --self-contained \
  -p:PublishSingleFile=true -p:PublishTrimmed=true -o "$out/Binaries/remote/linux-x64"
