#!/usr/bin/env bash
# Installs and starts Azurite, the Azure Storage emulator that stands in for Azure Blob Storage,
# on 127.0.0.1:10000 (what UseDevelopmentStorage=true names), runs the command given in this
# folder, then stops Azurite.   Usage: ./azurite.sh dotnet test tests
cd "$(dirname "$0")"
npm install --no-save --no-fund --no-audit --prefix .azurite azurite@3.35.0 >/dev/null || exit 1
.azurite/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --skipApiVersionCheck --location .azurite/data --silent --disableTelemetry &
pid=$!
trap 'kill $pid 2>/dev/null' EXIT
for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 1; done
"$@"
