#!/usr/bin/env bash
# Builds, starts the gateway and transport stand-ins on 127.0.0.1, then the POS stand-in FrontHost
# (arguments go to it, e.g. --secondary); the servers stop when FrontHost exits.
set -e
cd "$(dirname "$0")"
dotnet build SbpPayMaster.sln -nologo -v q >&2
dotnet stubs/PayMasterServer/bin/Debug/net10.0/PayMasterServer.dll & gateway=$!
dotnet stubs/TransportServer/bin/Debug/net10.0/TransportServer.dll & transport=$!
trap 'kill $gateway $transport' EXIT
for port in 5100 5200; do
    until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
dotnet stubs/FrontHost/bin/Debug/net10.0/FrontHost.dll "$@"
