#!/usr/bin/env bash
# Builds and starts the stand-in API server (stubs/server) on http://localhost:11434 in the
# background, and waits until it answers.
set -e
cd "$(dirname "$0")/server"
dotnet build -c Release -o bin/out >/dev/null
nohup dotnet bin/out/StubServer.dll >/tmp/ixbenix-stub.log 2>&1 &
for i in $(seq 1 60); do
  curl -s -o /dev/null http://localhost:11434/ && exit 0
  sleep 1
done
echo "stub server did not start" >&2; exit 1
