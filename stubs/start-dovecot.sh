#!/usr/bin/env bash
# Starts the stand-in mail server (the real Dovecot with stubs/dovecot/dovecot.conf) on
# 127.0.0.1:10143 from a fresh copy of the mailbox, and waits until it answers. Run as root.
set -e
run=$(mktemp -d /tmp/ixbenix-dovecot-XXXXXX)
src="$(dirname "$0")/dovecot"
mkdir -p "$run/mail"
cp "$src/users" "$run/"
cp "$src/inbox" "$run/mail/inbox"
sed "s|@RUN@|$run|g" "$src/dovecot.conf" >"$run/dovecot.conf"
chmod 755 "$run"
chown -R dovecot:dovecot "$run/mail"
dovecot -c "$run/dovecot.conf" </dev/null >>"$run/dovecot.log" 2>&1
for i in $(seq 1 30); do
  (exec 3<>/dev/tcp/127.0.0.1/10143) 2>/dev/null && exit 0
  sleep 0.5
done
echo "dovecot did not start (see $run/dovecot.log)" >&2; exit 1
