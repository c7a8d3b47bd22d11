#!/usr/bin/env bash
# Installs the Debian packages that the build, the tests and the test domain controller need.
set -euo pipefail
need=""
for p in mono-complete samba winbind ldap-utils gcc libc6-dev libcrypt-dev; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
