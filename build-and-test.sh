#!/usr/bin/env bash
# Installs what is missing (Debian's packages), builds both programs and the tests, starts the
# server stand-ins and runs all the tests under Mono and Xvfb, in a throwaway HOME that holds a
# test certificate in Mono's CurrentUser\My store.
set -euo pipefail
cd "$(dirname "$0")"
missing=()
for package in mono-complete ca-certificates-mono xvfb xauth xdotool openssl curl; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
dotnet build -c Release DralaTra/DralaTra.csproj
dotnet build -c Release tests/Tests.csproj
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
bash stubs/servers/start.sh
export HOME="$(mktemp -d)"
# Mono's store drops a private key whose D, DP, DQ or InverseQ is a byte short (about 1 in 11 keys).
full_length() {
    openssl rsa -in "$1" -text -noout | awk '/^[a-zA-Z]/ { f = $1 } /^ / { gsub(/[ :]/, ""); v[f] = v[f] $0 }
        END { for (k in v) sub(/^00/, "", v[k]); exit !(length(v["privateExponent:"]) == 512 && length(v["exponent1:"]) == 256 &&
            length(v["exponent2:"]) == 256 && length(v["coefficient:"]) == 256) }'
}
until [ -f "$HOME/key.pem" ] && full_length "$HOME/key.pem"; do
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$HOME/key.pem" -out "$HOME/cert.pem" -days 30 \
        -subj "/CN=EMPRESA TESTE LTDA:11222333000181" -extensions v3 -config <(printf '[req]\ndistinguished_name=dn\n[dn]\n[v3]\nbasicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature\n') 2>/dev/null
done
openssl pkcs12 -export -inkey "$HOME/key.pem" -in "$HOME/cert.pem" -out "$HOME/test.pfx" -passout pass:teste \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p teste My "$HOME/test.pfx" >/dev/null
certmgr -importKey -c -p teste My "$HOME/test.pfx" >/dev/null
set +e
xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/bin/Release/net48/TalvoRa.Tests.dll -parallel none | tee "$HOME/tests.log"
status=${PIPESTATUS[0]}
awk '/Total:/ { gsub(",", ""); for (i = 1; i < NF; i++) n[$i] = $(i + 1) }
    END { print n["Total:"] - n["Failed:"] - n["Errors:"] - n["Skipped:"] " passed, " n["Failed:"] + n["Errors:"] " failed, " n["Skipped:"] " skipped" }' "$HOME/tests.log"
exit "$status"
