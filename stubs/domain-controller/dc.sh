#!/usr/bin/env bash
# Test domain controller: a real Samba AD DC from Debian's packages (not a stub), provisioned afresh
# into a scratch folder and listening on the loopback address only.
#   bash stubs/domain-controller/dc.sh start   provision, start, load the Exchange schema stand-in
#   bash stubs/domain-controller/dc.sh stop    stop the samba process that start began (by its pid)
# The folder is $DC_DIR (default: /tmp/evledex-dc); the Administrator password is $LDAP_PASSWORD.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dir=${DC_DIR:-/tmp/evledex-dc}
. "$here/env.sh"
pass=$LDAP_PASSWORD

stop() {
  if [ -f "$dir/samba.pid" ]; then
    kill "$(cat "$dir/samba.pid")" 2>/dev/null || true
    rm -f "$dir/samba.pid"
  fi
}

answers() { ldapsearch -x -H ldap://127.0.0.1:389 -b '' -s base namingContexts >/dev/null 2>&1; }

start() {
  if [ -f "$dir/samba.pid" ] && kill -0 "$(cat "$dir/samba.pid")" 2>/dev/null && answers; then
    echo "test DC already running (pid $(cat "$dir/samba.pid"))"; return 0
  fi
  stop
  rm -rf "$dir"; mkdir -p "$dir"
  grep -q 'dc1\.evledex\.test' /etc/hosts || echo '127.0.0.1 dc1.evledex.test dc1' >> /etc/hosts
  samba-tool domain provision --targetdir="$dir" --realm=EVLEDEX.TEST --domain=EVLEDEX --server-role=dc \
    --dns-backend=NONE --host-name=dc1 --adminpass="$pass" \
    --option="interfaces = lo" --option="bind interfaces only = yes" \
    --option="ldap server require strong auth = no" --option="dsdb:schema update allowed = yes" \
    > "$dir/provision.log" 2>&1 || { cat "$dir/provision.log"; exit 1; }
  # provision leaves this option out of smb.conf: it is put into [global] here
  grep -q 'ldap server require strong auth' "$dir/etc/smb.conf" ||
    sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$dir/etc/smb.conf"
  samba -s "$dir/etc/smb.conf" -i -M single > "$dir/samba.log" 2>&1 &
  echo $! > "$dir/samba.pid"
  for _ in $(seq 1 60); do answers && break; sleep 1; done
  answers || { cat "$dir/samba.log"; exit 1; }
  if [ -f "$here/exchange-schema.ldif" ]; then
    ldapmodify -x -H ldap://127.0.0.1:389 -D "Administrator@evledex.test" -w "$pass" \
      -f "$here/exchange-schema.ldif" > "$dir/schema.log" 2>&1 || { cat "$dir/schema.log"; exit 1; }
  fi
  echo "test DC running (pid $(cat "$dir/samba.pid"))"
}

case "${1:-start}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop"; exit 2 ;;
esac
