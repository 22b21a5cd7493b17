#!/usr/bin/env bash
# Prepares this machine for the stand-ins (run as root, once; safe to run again):
# installs nats-server, and makes a self-signed certificate for localhost that the stand-in
# Evmeto server (stubs/EvmetoServer) serves and that this machine trusts.
set -euo pipefail

CERT_DIR=/etc/evmeto-stub
TRUSTED=/usr/local/share/ca-certificates/evmeto-stub-localhost.crt

missing=()
command -v nats-server >/dev/null 2>&1 || missing+=(nats-server)
command -v openssl >/dev/null 2>&1 || missing+=(openssl)
command -v update-ca-certificates >/dev/null 2>&1 || missing+=(ca-certificates)
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# The certificate: made once, remade when it is missing or expires within a day.
mkdir -p "$CERT_DIR"
if [ ! -s "$CERT_DIR/localhost.pfx" ] || ! openssl x509 -checkend 86400 -noout -in "$CERT_DIR/localhost.crt" >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" \
    -keyout "$CERT_DIR/localhost.key" -out "$CERT_DIR/localhost.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$CERT_DIR/localhost.key" -in "$CERT_DIR/localhost.crt" \
    -out "$CERT_DIR/localhost.pfx"
fi
# The stand-in runs as whichever user starts it, so it must be able to read the pfx.
chmod 644 "$CERT_DIR/localhost.crt" "$CERT_DIR/localhost.pfx"
chmod 600 "$CERT_DIR/localhost.key"

# Trust it machine-wide (OpenSSL's store, which .NET on Linux reads).
if ! cmp -s "$CERT_DIR/localhost.crt" "$TRUSTED"; then
  cp "$CERT_DIR/localhost.crt" "$TRUSTED"
  update-ca-certificates >/dev/null 2>&1
fi
