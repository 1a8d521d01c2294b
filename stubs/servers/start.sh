#!/usr/bin/env bash
# Starts the stand-in for the Gestor portal and the national NFS-e API (Program.cs) on
# 127.0.0.1:443: makes a local CA and a certificate for the five host names, trusts the CA for
# Mono (update-ca-certificates, then cert-sync; its CRL through certmgr), maps the names to
# 127.0.0.1 in /etc/hosts, starts the program in the background and waits until it answers. Run as
# root. Log: $STATE/server.log.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="${STATE:-/var/lib/drarevio-stand-in}"
names=(portal.example sefin.producaorestrita.nfse.gov.br sefin.nfse.gov.br adn.producaorestrita.nfse.gov.br adn.nfse.gov.br)
mkdir -p "$state"
if [ ! -f "$state/ca.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$state/ca.key" -out "$state/ca.pem" \
        -subj "/CN=DRAREVIO stand-in CA" 2>/dev/null
fi
openssl req -newkey rsa:2048 -nodes -keyout "$state/server.key" -out "$state/server.csr" -subj "/CN=portal.example" 2>/dev/null
openssl x509 -req -in "$state/server.csr" -CA "$state/ca.pem" -CAkey "$state/ca.key" -CAcreateserial -days 365 \
    -out "$state/server.pem" -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' \
    "$(printf 'DNS:%s,' "${names[@]}" | sed 's/,$//')") 2>/dev/null
cp "$state/ca.pem" /usr/local/share/ca-certificates/drarevio-stand-in.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
# The CA's (empty) CRL in Mono's machine CA store, so that a chain built with revocation checks has
# an answer. Mono's store wants it in DER, named *.crl.
: > "$state/index.txt"
openssl ca -gencrl -keyfile "$state/ca.key" -cert "$state/ca.pem" -crldays 30 -config <(printf \
    '[ca]\ndefault_ca=d\n[d]\ndatabase=%s\ndefault_md=sha256\ncrl_extensions=e\n[e]\nauthorityKeyIdentifier=keyid\n' \
    "$state/index.txt") 2>/dev/null | openssl crl -outform DER -out "$state/ca.crl"
certmgr -add -crl -m CA "$state/ca.crl" >/dev/null
for name in "${names[@]}"; do
    grep -q "^127\.0\.0\.1 $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
dotnet build -c Release "$here/Servers.csproj" >/dev/null
pkill -f DRAREVIO-Servers.dll || true
nohup dotnet "$here/bin/Release/net10.0/DRAREVIO-Servers.dll" "$state" > "$state/server.log" 2>&1 &
for _ in $(seq 60); do
    curl -sf https://portal.example/gestor/health >/dev/null && { echo "stand-in servers answer on 127.0.0.1:443"; exit 0; }
    sleep 1
done
cat "$state/server.log"
exit 1
