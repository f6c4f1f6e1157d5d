#!/bin/sh
# Stands in for: the Active Directory domain controller going down (tests use it for
# "controller unreachable"). Stops the slapd that start.sh started (its pid file in the
# scratch dir), and only that one. The data stays; `start.sh --keep` brings it back.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
[ -n "${MITETIA_BASE_DN:-}" ] || . "$here/../standin.env"
dir=${MITETIA_LDAP_DIR:-${TMPDIR:-/tmp}/mitetia-slapd}
pid=$(cat "$dir/slapd.pid" 2>/dev/null || true)
if [ -n "$pid" ] && grep -q "$dir/slapd.conf" "/proc/$pid/cmdline" 2>/dev/null; then
  kill "$pid"
  i=0
  while kill -0 "$pid" 2>/dev/null; do
    i=$((i+1)); [ $i -ge 100 ] && { kill -9 "$pid"; break; }
    sleep 0.1
  done
fi
rm -f "$dir/slapd.pid"
