#!/bin/sh
# Makes this machine reach the stand-in server (standin.py) under the internet host names the program uses,
# and trust the stand-in's local test certificate authority. Run as root:  sh trust.sh <data dir>
#  - adds "127.0.0.1 <name>" to /etc/hosts for each name that has no entry yet (running it again adds nothing);
#  - makes the CA in <data>/state/ (standin.py --init) if it is not there yet;
#  - adds the CA to the system store (update-ca-certificates: curl, openssl) and imports the system store
#    into Mono's machine store (cert-sync), so HttpClient/WebRequest under Mono accept the server certificate.
set -e
[ $# -eq 1 ] || { echo "usage: sh $0 <data dir>" >&2; exit 2; }
[ "$(id -u)" -eq 0 ] || { echo "trust.sh: run as root" >&2; exit 1; }
here=$(cd "$(dirname "$0")" && pwd)
data=$1

for name in www.gstatic.com api.ipify.org ya.ru; do
    if ! awk -v n="$name" '$1 !~ /^#/ { for (i = 2; i <= NF && $i !~ /^#/; i++) if ($i == n) f = 1 }
                           END { exit !f }' /etc/hosts; then
        echo "127.0.0.1 $name  # stand-in server (stubs/server)" >> /etc/hosts
        echo "hosts: $name -> 127.0.0.1"
    fi
done

python3 "$here/standin.py" --data "$data" --init >/dev/null
# one file per data dir: the stand-ins of several data dirs (start.sh, the tests) are trusted side by side
cp "$data/state/ca.crt" "/usr/local/share/ca-certificates/standin-test-ca-$(printf %s "$data" | cksum | cut -d" " -f1).crt"
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
echo "trusted: $data/state/ca.crt"
