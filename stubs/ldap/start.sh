#!/bin/sh
# Stands in for: the Active Directory domain controller coming up. Starts OpenLDAP slapd on
# ldap://$MITETIA_DC_HOST:$MITETIA_DC_PORT/ with a fresh database made from mitetia-ad.schema
# and seed.ldif, publishes defaultNamingContext in the root DSE, and waits until it answers.
# Stops an instance that it started before. Settings: stubs/standin.env (read unless
# MITETIA_BASE_DN is already set). Scratch dir: $MITETIA_LDAP_DIR, else ${TMPDIR:-/tmp}/mitetia-slapd
# (slapd.conf, rootdse.ldif, db/, slapd.log). `start.sh --keep` restarts on the existing database.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
[ -n "${MITETIA_BASE_DN:-}" ] || . "$here/../standin.env"
: "${MITETIA_DC_HOST:?}" "${MITETIA_DC_PORT:?}" "${MITETIA_DNS_DOMAIN:?}" "${MITETIA_BASE_DN:?}"
: "${MITETIA_BIND_DN:?}" "${MITETIA_BIND_PASSWORD:?}"
dir=${MITETIA_LDAP_DIR:-${TMPDIR:-/tmp}/mitetia-slapd}
url="ldap://$MITETIA_DC_HOST:$MITETIA_DC_PORT/"

"$here/stop.sh"
if [ "${1:-}" != --keep ] || [ ! -f "$dir/db/data.mdb" ]; then
  rm -rf "$dir"; mkdir -p "$dir/db"; fresh=yes
else
  fresh=no
fi

cat > "$dir/rootdse.ldif" <<LDIF
dn:
defaultNamingContext: $MITETIA_BASE_DN
rootDomainNamingContext: $MITETIA_BASE_DN
LDIF

cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include $here/mitetia-ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $dir/slapd.pid
argsfile $dir/slapd.args
rootDSE $dir/rootdse.ldif
password-hash {SSHA}
access to dn.base="" by * read
access to dn.base="cn=Subschema" by * read

database mdb
suffix "$MITETIA_BASE_DN"
directory $dir/db
maxsize 104857600
index objectClass,sAMAccountName,objectGUID eq
index altSecurityIdentities eq,sub
# users bind with their own password and may change it; the bind account writes everything
access to attrs=userPassword
  by dn.exact="$MITETIA_BIND_DN" write
  by self =xw
  by anonymous auth
  by * none
access to *
  by dn.exact="$MITETIA_BIND_DN" write
  by users read
  by * none
CONF

if [ $fresh = yes ]; then
  export DC1="${MITETIA_BASE_DN#*=}"; DC1="${DC1%%,*}"
  export BIND_CN="${MITETIA_BIND_DN#*=}"; BIND_CN="${BIND_CN%%,*}"
  # fill ${NAME} from the environment (awk: no & or / trouble with values)
  awk '{ o = ""; s = $0
         while (match(s, /[$][{][A-Za-z0-9_]+[}]/)) {
           o = o substr(s, 1, RSTART - 1) ENVIRON[substr(s, RSTART + 2, RLENGTH - 3)]
           s = substr(s, RSTART + RLENGTH) }
         print o s }' "$here/seed.ldif" | slapadd -q -f "$dir/slapd.conf"
fi

setsid slapd -f "$dir/slapd.conf" -h "$url" -d stats </dev/null >"$dir/slapd.log" 2>&1 &
echo $! > "$dir/slapd.pid"
i=0
until ldapsearch -x -H "$url" -b "" -s base -LLL dn >/dev/null 2>&1; do
  i=$((i+1))
  if [ $i -ge 100 ] || ! kill -0 "$(cat "$dir/slapd.pid")" 2>/dev/null; then
    echo "slapd did not come up on $url; see $dir/slapd.log" >&2; tail -5 "$dir/slapd.log" >&2; exit 1
  fi
  sleep 0.1
done
echo "directory up on $url ($MITETIA_BASE_DN), data in $dir"
