#!/bin/sh
# Part of the stand-in for the Rutoken PKCS#11 library (rtpkcs11_stub.c): writes the two token
# files it serves (DIR/token1.txt, DIR/token2.txt) when they are missing. Each token gets a
# user PIN, a GOST R 34.10-2001 and a GOST R 34.10-2012-256 key pair made by OpenSSL with the
# GOST engine, each with a self-signed certificate under the same CKA_ID.
set -e
dir="$1"
mkdir -p "$dir"
hex() { od -An -tx1 -v | tr -d ' \n'; }
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
for n in 1 2; do
  f="$dir/token$n.txt"
  [ -f "$f" ] && continue
  {
    echo "serial 3A5B000$n"
    echo "label Rutoken ECP $n"
    echo "pin 1234567$n"
    for alg in 2001 2012; do
      if [ $alg = 2001 ]; then key=gost2001; md=md_gost94; g=0; else key=gost2012_256; md=md_gost12_256; g=1; fi
      openssl req -engine gost -x509 -newkey $key -pkeyopt paramset:A -$md -nodes -days 3650 \
        -subj "/CN=Token $n key $alg/O=Security" -keyout "$tmp/k.pem" -out "$tmp/c.pem" >/dev/null 2>&1
      id=$(printf "key$alg" | hex)
      echo "key $id $g $(openssl pkey -engine gost -in "$tmp/k.pem" -outform DER 2>/dev/null | hex) Token $n key $alg"
      echo "cert $id $(openssl x509 -engine gost -in "$tmp/c.pem" -outform DER 2>/dev/null | hex) Token $n key $alg"
    done
  } > "$f.tmp"
  mv "$f.tmp" "$f"
done
