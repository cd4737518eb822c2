#!/usr/bin/env bash
# Starts the stand-in server (server.js). On first use it makes its self-signed key pair for
# localhost and waf.tellafen.example and puts the certificate into Mono's trust store for this
# user, so the relay accepts it.   bash stubs/start.sh --key=KEY --port=8443
set -e
cd "$(dirname "$0")"
if [ ! -f key.pem ] || [ ! -f cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,DNS:waf.tellafen.example" \
    -keyout key.pem -out cert.pem 2>/dev/null
  cert-sync --user cert.pem >/dev/null
fi
exec node server.js "$@"
