#!/usr/bin/env bash
# Starts the sample directory server: slapd on 127.0.0.1:389 from slapd.conf beside this script,
# over a fresh database loaded from sample.ldif, unless a server already answers there.
# Needs root (port 389) and Debian's slapd and ldap-utils packages.
# Stop it with: kill "$(cat /tmp/trackit-directory/slapd.pid)"
set -eu
cd "$(dirname "$0")"
url=ldap://127.0.0.1:389

if ldapsearch -x -H "$url" -b "" -s base -LLL namingContexts >/dev/null 2>&1; then
  echo "A directory server already answers on $url; leaving it alone."
  exit 0
fi

rm -rf /tmp/trackit-directory
mkdir -p /tmp/trackit-directory/data
slapadd -q -f slapd.conf -l sample.ldif
slapd -h "$url/" -f slapd.conf

for attempt in $(seq 1 50); do
  if ldapsearch -x -H "$url" -b "" -s base -LLL namingContexts >/dev/null 2>&1; then
    echo "Directory server started on $url (pid $(cat /tmp/trackit-directory/slapd.pid))."
    exit 0
  fi
  sleep 0.1
done
echo "The directory server did not start on $url." >&2
exit 1
