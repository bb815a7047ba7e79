#!/usr/bin/env bash
# Starts the directory stand-in: slapd on ldap://127.0.0.1:3389/ with a fresh database that holds
# users.ldif. Run again, it stops the one it started before.
set -euo pipefail
cd "$(dirname "$0")"
db=/tmp/alretor-ldap

if [ -f $db/slapd.pid ]; then kill "$(cat $db/slapd.pid)" 2>/dev/null || true; sleep 1; fi
rm -rf $db
mkdir -p $db
slapadd -f slapd.conf -l users.ldif
slapd -f slapd.conf -h ldap://127.0.0.1:3389/
