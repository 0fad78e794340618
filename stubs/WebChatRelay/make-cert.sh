#!/bin/bash
# Makes the web chat relay stand-in's TLS certificate (for 127.0.0.1 and localhost) and has Mono trust
# it, so that ElleTix's web chat bridge, which accepts only an https relay, can reach the stand-in.
# Usage: bash make-cert.sh [DIR]      (writes DIR/relay.pfx and DIR/relay.crt; DIR defaults to .)
# Point the program at https://localhost:PORT/...: Mono's TLS checks the host name, not the IP address.
# Trust goes into Mono's machine store (run as root); undo with
# rm /usr/share/.mono/new-certs/Trust/$(openssl x509 -in DIR/relay.crt -noout -hash).0
set -e
dir=${1:-.}
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1 \
  -addext subjectAltName=IP:127.0.0.1,DNS:localhost -keyout "$dir/relay.key" -out "$dir/relay.crt" 2>/dev/null
# Mono reads only the older PKCS#12 ciphers.
openssl pkcs12 -export -in "$dir/relay.crt" -inkey "$dir/relay.key" -out "$dir/relay.pfx" -passout pass: \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
rm "$dir/relay.key"
cert-sync "$dir/relay.crt"
echo "Made $dir/relay.pfx; start the relay with --cert $dir/relay.pfx"
