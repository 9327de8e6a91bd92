#!/bin/sh
# Setup for the STAND-IN of the LORVIMEX portal (portal.py), run as root. PortalClient only talks to
# https addresses that aren't loopback, so the stand-in needs a host name and a certificate that
# this machine trusts. Once: a CA of its own and a certificate for the host name (under
# stubs/portal/certs, kept out of git); every run: the CA in the system store and in Mono's
# (update-ca-certificates, cert-sync) and the host name pointing at 127.0.0.1 in /etc/hosts.
#   sudo stubs/portal/setup.sh [HOST]        (HOST defaults to portal.lorvimex.test)
set -eu
host="${1:-portal.lorvimex.test}"
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir"
cd "$dir"

if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt \
    -subj "/CN=LORVIMEX portal stand-in CA" 2>/dev/null
fi
if [ ! -f "$host.crt" ]; then
  openssl req -newkey rsa:2048 -nodes -keyout "$host.key" -out "$host.csr" -subj "/CN=$host" 2>/dev/null
  printf 'subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' "$host" > "$host.ext"
  openssl x509 -req -in "$host.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 \
    -extfile "$host.ext" -out "$host.crt" 2>/dev/null
  rm -f "$host.csr" "$host.ext"
fi

store=/usr/local/share/ca-certificates/lorvimex-portal-standin.crt
if ! cmp -s ca.crt "$store"; then
  cp ca.crt "$store"
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

# The portal's built-in address (QuickTest's default PortalBaseUrl, PortalClient's fallback) is
# pointed here as well, so that a run falling back to it asks no DNS server and sends nothing out.
for name in "$host" equipment-portal.example; do
  grep -Eq "^127\.0\.0\.1[[:space:]].*\b$name\b" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
echo "portal stand-in: https://$host:PORT  cert $dir/$host.crt  key $dir/$host.key  CA $dir/ca.crt"
