#!/usr/bin/env bash
# Prepares this machine for the stand-ins: installs nats-server.
set -euo pipefail
if ! command -v nats-server >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq nats-server >/dev/null
fi
