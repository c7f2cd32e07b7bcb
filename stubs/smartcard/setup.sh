#!/usr/bin/env bash
# Sets up the smart card stand-in's readers under out/readers: a PIN-pad reader holding a health
# professional card and an empty reader. The test CA and the card's certificates are made here with
# openssl; the CA is trusted in Mono and its CRL added, and each container's key is put into Mono's
# key container store as \\.\<reader>\<container>.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/out"
pki="$out/pki"
readers="$out/readers"
password=stub
csp="Stub Smart Card Crypto Provider"
pinpad="Stub PinPad Reader 0"
rm -rf "$pki" "$readers"
mkdir -p "$pki/newcerts" "$readers/$pinpad/card/containers" "$readers/Stub Reader 1"
touch "$pki/index.txt"
echo 01 > "$pki/serial"
echo 01 > "$pki/crlnumber"

cat > "$pki/openssl.cnf" <<CNF
[ca]
default_ca = test_ca
[test_ca]
dir = $pki
database = $pki/index.txt
new_certs_dir = $pki/newcerts
serial = $pki/serial
crlnumber = $pki/crlnumber
certificate = $pki/ca.crt
private_key = $pki/ca.key
default_md = sha256
default_days = 3650
default_crl_days = 3650
policy = any
unique_subject = no
crl_extensions = crl_ext
[any]
countryName = optional
organizationName = optional
organizationalUnitName = optional
commonName = optional
serialNumber = optional
[crl_ext]
authorityKeyIdentifier = keyid:always
[req]
distinguished_name = dn
[dn]
[ca_ext]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[authentication]
keyUsage = critical, digitalSignature
extendedKeyUsage = clientAuth
authorityKeyIdentifier = keyid
[signing]
keyUsage = critical, digitalSignature
extendedKeyUsage = 1.3.6.1.4.1.311.10.3.12
authorityKeyIdentifier = keyid
[encryption]
keyUsage = critical, keyEncipherment
extendedKeyUsage = 1.3.6.1.4.1.311.10.3.4
authorityKeyIdentifier = keyid
CNF

# A new CA name each run, so that a CA left in Mono's store by an earlier run is never taken for it.
ca_name="Stub eHealth Test CA $(date +%s)-$$"
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -config "$pki/openssl.cnf" -extensions ca_ext \
  -subj "/C=SK/O=NCZI/CN=$ca_name" -keyout "$pki/ca.key" -out "$pki/ca.crt" 2>/dev/null
openssl ca -batch -config "$pki/openssl.cnf" -gencrl -out "$pki/ca.crl.pem" 2>/dev/null
openssl crl -in "$pki/ca.crl.pem" -outform DER -out "$pki/ca.crl"

subject="/C=SK/O=NCZI/OU=Zdravotnicky pracovnik/OU=Lekar/CN=Jan Tester/serialNumber=HPRO-000000001"
mcs -nologo -out:"$out/ImportKeys.exe" "$here/ImportKeys.cs"
# Makes <name>.key, .crt and .pfx with the given extensions. Mono loses the private key of some RSA
# keys (a few in a hundred), so a new key is made until Mono keeps it.
# With no extensions, a self-signed certificate of the given subject, which no trusted CA issued.
certificate() {
  local name="$1" extensions="${2:-}"
  until
    if [ -n "$extensions" ]; then
      openssl req -new -newkey rsa:2048 -nodes -config "$pki/openssl.cnf" -subj "$subject" \
        -keyout "$pki/$name.key" -out "$pki/$name.csr" 2>/dev/null
      openssl ca -batch -config "$pki/openssl.cnf" -extensions "$extensions" -preserveDN \
        -in "$pki/$name.csr" -out "$pki/$name.crt" 2>/dev/null
    else
      openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -config "$pki/openssl.cnf" -subj "${3:-$subject}" \
        -keyout "$pki/$name.key" -out "$pki/$name.crt" 2>/dev/null
    fi
    openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout "pass:$password" \
      -inkey "$pki/$name.key" -in "$pki/$name.crt" -out "$pki/$name.pfx" 2>/dev/null
    mono "$out/ImportKeys.exe" --check "$password" "$pki/$name.pfx"
  do :; done
}

import_args=()
for container in authentication signing encryption; do
  certificate "$container" "$container"
  openssl x509 -in "$pki/$container.crt" -outform DER -out "$readers/$pinpad/card/containers/$container.der"
  import_args+=("\\\\.\\$pinpad\\$container" "$pki/$container.pfx")
done

# A second signing certificate of the same health professional, not on the card: with the others in
# the user store, two certificates match.
certificate signing2 signing
# An untrusted signer whose serial number is not the first attribute of its subject.
certificate untrusted "" "/serialNumber=HPRO-000000002/CN=Untrusted signer"

card="$readers/$pinpad/card"
echo "3B DF 18 00 81 31 FE 58 00 31 B9 64 05 0E 01 00 73 B4 01 D3 00 00 00 22" > "$card/atr"
echo "Stub eHealth Card" > "$card/name"
echo "$csp" > "$card/csp"
echo "00112233445566778899AABBCCDDEEFF" > "$card/guid"
# Display, GET_KEY, GET_KEY_PRESSED and display properties, each with its control code.
echo "0F 04 42 33 00 01  10 04 42 33 00 02  05 04 42 33 00 03  11 04 42 33 00 04" > "$readers/$pinpad/features"
echo "16 2" > "$readers/$pinpad/display_properties"

# The NZIS services' certificates file, listing the card's encryption certificate, for the examples.
encryption=$(base64 -w0 "$readers/$pinpad/card/containers/encryption.der")
echo "<NzisServicesCertificates><Certificate purpose=\"NzisBaseServices\">$encryption</Certificate><Certificate purpose=\"EsidEncryption\">$encryption</Certificate></NzisServicesCertificates>" > "$out/NzisServicesCertificates.xml"

mono "$out/ImportKeys.exe" "$csp" "$password" "${import_args[@]}"
certmgr -add -c -m Trust "$pki/ca.crt" >/dev/null
certmgr -add -crl -m CA "$pki/ca.crl" >/dev/null
echo "smart card stand-in ready in $readers"
