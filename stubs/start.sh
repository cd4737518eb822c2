#!/usr/bin/env bash
# Starts the stand-in server (server.js). On first use it makes its self-signed key pair for
# localhost and waf.tellafen.example; each start makes that certificate the one Mono trusts for
# this user, so the relay accepts it.   bash stubs/start.sh --key=KEY --port=8443
set -e
cd "$(dirname "$0")"
if [ ! -f key.pem ] || [ ! -f cert.pem ]; then
  # cert-sync names Mono's trust files by subject, and loses a certificate whose subject matches
  # the one it replaces: each pair gets a subject of its own.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=stand-in $(date +%s%N)" \
    -addext "subjectAltName=DNS:localhost,DNS:waf.tellafen.example" \
    -keyout key.pem -out cert.pem 2>/dev/null
fi
cert-sync --user cert.pem >/dev/null
exec node server.js "$@"
