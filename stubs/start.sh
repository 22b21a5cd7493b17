#!/usr/bin/env bash
# Starts the stand-ins for a local run: nats-server on 127.0.0.1 and the stand-in Evmeto server
# (stubs/EvmetoServer) seeded from a JSON file, prints the settings NorvoNo needs, and keeps both
# running until Ctrl+C. Needs stubs/setup.sh to have run once.
#   bash stubs/start.sh [seed.json]     (ports: EVMETO_STUB_PORT=5443, NATS_PORT=4222)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
seed="$(realpath "${1:-$here/EvmetoServer/seed.example.json}")"
api_port="${EVMETO_STUB_PORT:-5443}"
nats_port="${NATS_PORT:-4222}"

dotnet build "$here/EvmetoServer/EvmetoServer.csproj" -c Release -v q -nologo >/dev/null

pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap cleanup EXIT
trap 'exit 130' INT TERM

nats-server -a 127.0.0.1 -p "$nats_port" &
pids+=($!)
dotnet "$here/EvmetoServer/bin/Release/net10.0/EvmetoServer.dll" --Seed "$seed" --Port "$api_port" \
  --Nats:Url "nats://127.0.0.1:$nats_port" &
pids+=($!)

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for _ in $(seq 1 150); do
  up "$nats_port" && up "$api_port" && break
  sleep 0.2
done
up "$nats_port" && up "$api_port" || { echo "the stand-ins did not start" >&2; exit 1; }

key="$(grep -o '"key": *"[^"]*"' "$seed" | head -1 | sed 's/.*"\([^"]*\)"$/\1/')"
cat <<EOF

Stand-ins running. Settings for NorvoNo (paste into the shell that runs it):
export EVMETO_Evmeto__ApiBaseUrl=https://localhost:$api_port
export EVMETO_Nats__Url=nats://127.0.0.1:$nats_port
export EVMETO_Storage__AllowedHosts__0=localhost
Seeded API key: $key
Ctrl+C stops both.
EOF
wait
