#!/usr/bin/env bash
# Starts the stand-in mail servers on 127.0.0.1 for trying and testing the program:
# Dovecot (IMAP 1143, IMAPS 1993, POP3 1110) and aiosmtpd (SMTP 2525, delivering into the
# Maildir Dovecot serves). One user: test / geheim. Usage: start-mailservers.sh DATA_DIR
# (a folder the mail user can reach, e.g. /tmp/burgbote-mail). Needs root and Debian's
# dovecot-imapd, dovecot-pop3d and python3-aiosmtpd.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${1:?usage: start-mailservers.sh DATA_DIR}
mkdir -p "$data"
data=$(cd "$data" && pwd)

# Stop what an earlier start left running, waiting (at most 10 s each) until Dovecot's master
# has removed its master.pid and the SMTP server has ended.
if [ -f "$data/run/master.pid" ] && kill "$(cat "$data/run/master.pid")" 2>/dev/null; then
  for _ in $(seq 50); do [ -f "$data/run/master.pid" ] || break; sleep 0.2; done
fi
if [ -f "$data/smtp.pid" ] && kill "$(cat "$data/smtp.pid")" 2>/dev/null; then
  for _ in $(seq 50); do kill -0 "$(cat "$data/smtp.pid")" 2>/dev/null || break; sleep 0.2; done
fi

mkdir -p "$data/run" "$data/home" "$data/Maildir/cur" "$data/Maildir/new" "$data/Maildir/tmp"
cp "$here/passwd" "$data/passwd"
sed "s|@DATA@|$data|g" "$here/dovecot.conf" > "$data/dovecot.conf"
chown -R mail:mail "$data/home" "$data/Maildir"
chmod 755 "$data"

dovecot -c "$data/dovecot.conf"
setpriv --reuid=mail --regid=mail --clear-groups \
  /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$data/Maildir" \
  > "$data/smtp.log" 2>&1 &
echo $! > "$data/smtp.pid"

for port in 1143 1110 1993 2525; do
  for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.2
  done
done
echo "stand-in mail servers running (data: $data)"
