#!/bin/sh
# Starts the stand-ins for the program's servers on loopback: the help server (https), the
# report and alert-mail endpoint (http), the update server (https) and the checker (http). On
# first use it makes a self-signed certificate for localhost and adds it to the system store,
# which Debian's ca-certificates-mono copies into Mono's store, so the program's https calls trust it.
# `sh stubs/start.sh stop` ends the servers it started. Everything goes under $SCP_STUBS_DIR.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${SCP_STUBS_DIR:-/tmp/scp-stubs}
mkdir -p "$dir"
pids=$dir/pids

stop() {
  [ -f "$pids" ] || return 0
  while read -r pid; do kill "$pid" 2>/dev/null || true; done <"$pids"
  rm -f "$pids"
}
stop
[ "$1" = stop ] && exit 0

# One certificate per machine, kept outside the data folder so that every run trusts the same one.
# Its subject is unique: Mono's store finds a trusted certificate by subject, so a second
# "CN=localhost" would hide the first.
certs=${SCP_CERT_DIR:-/var/lib/scp-stubs}
trusted=/usr/local/share/ca-certificates/scp-stubs-localhost.crt
if [ ! -f "$certs/key.pem" ] || ! cmp -s "$certs/cert.pem" "$trusted"; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=ScamCheckPro stand-in $(date +%s)/CN=localhost" \
    -addext subjectAltName=DNS:localhost -addext basicConstraints=critical,CA:TRUE \
    -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
  cp "$certs/cert.pem" "$trusted"
  update-ca-certificates >/dev/null 2>&1   # ca-certificates-mono's hook runs cert-sync into Mono's store
fi

: "${SCP_REPORT_TOKEN:=stub-report-token}"
: "${SCP_CHECK_TOKEN:=stub-check-token}"
mkdir -p "$dir/update"
cd "$dir"
python3 "$here/help_server.py" --port "${SCP_HELP_PORT:-8443}" --data "$dir/help" \
  --cert "$certs/cert.pem" --key "$certs/key.pem" >help.log 2>&1 & echo $! >>"$pids"
python3 "$here/mail_server.py" --port "${SCP_MAIL_PORT:-8081}" --data "$dir/mail" \
  --token "$SCP_REPORT_TOKEN" >mail.log 2>&1 & echo $! >>"$pids"
python3 "$here/update_server.py" --port "${SCP_UPDATE_PORT:-8444}" --dir "${SCP_UPDATE_DIR:-$dir/update}" \
  --cert "$certs/cert.pem" --key "$certs/key.pem" >update.log 2>&1 & echo $! >>"$pids"
python3 "$here/checker_server.py" --port "${SCP_CHECK_PORT:-8082}" --data "$dir/checker" --token "$SCP_CHECK_TOKEN" \
  --lat "${SCP_AREA_LAT:-0}" --lon "${SCP_AREA_LON:-0}" >checker.log 2>&1 & echo $! >>"$pids"

for url in "https://localhost:${SCP_HELP_PORT:-8443}/" "http://localhost:${SCP_MAIL_PORT:-8081}/" \
           "https://localhost:${SCP_UPDATE_PORT:-8444}/" "http://localhost:${SCP_CHECK_PORT:-8082}/"; do
  i=0; until curl -s -o /dev/null "$url"; do i=$((i+1)); [ $i -lt 50 ] || { echo "no answer at $url" >&2; exit 1; }; sleep 0.1; done
done
echo "stand-ins up; data in $dir"
