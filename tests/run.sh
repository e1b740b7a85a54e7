#!/usr/bin/env bash
# Installs what the tests need on a fresh machine, then builds and runs every test; the tests start
# the stand-ins in stubs/ themselves.
set -eo pipefail
cd "$(dirname "$0")/.."
packages="git curl pulseaudio pulseaudio-utils pocketsphinx pocketsphinx-en-us espeak-ng dovecot-imapd"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
log=$(mktemp)
dotnet test tests/Ixbenix.Tests 2>&1 | tee "$log"
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$log" | tail -1
