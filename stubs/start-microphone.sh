#!/usr/bin/env bash
# Stand-in microphone (not a real device): starts Debian's PulseAudio system-wide with one null sink,
# "standin_mic", whose monitor source "standin_mic.monitor" is the only source and so stands in for
# the microphone. Clients find it at /var/run/pulse/native whatever their HOME.
# With arguments, also speaks them into the sink (espeak-ng to a WAV, then paplay), so whatever
# records the monitor hears them:  bash stubs/start-microphone.sh "we talked about PROJ-1"
set -e
if ! pactl info >/dev/null 2>&1; then
  pulseaudio --system --daemonize --disallow-exit --exit-idle-time=-1 -n \
    --load="module-native-protocol-unix auth-anonymous=1" \
    --load="module-null-sink sink_name=standin_mic" \
    --log-target=file:/tmp/ixbenix-pulse.log
  for i in $(seq 1 50); do pactl info >/dev/null 2>&1 && break; sleep 0.1; done
fi
if [ $# -gt 0 ]; then
  wav=$(mktemp --suffix=.wav)
  espeak-ng -w "$wav" "$*"
  paplay --device=standin_mic "$wav"
  rm -f "$wav"
fi
