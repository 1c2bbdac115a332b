#!/usr/bin/env bash
# Serves the RustDesk installer stand-in (instalador.cs) from 127.0.0.1 so that no run
# downloads the official one. RustDesk.Asegurar refuses a download under 1,000,000 bytes,
# so the built exe is padded with zeros up to that size (Mono still runs it).
# Use: stubs/rustdesk/servir.sh [PORT]   then in balanza.json:
#   "rustdeskUrl": "http://127.0.0.1:PORT/rustdesk.exe"   (PORT defaults to 30080)
set -e
aqui=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
mcs -out:"$dir/rustdesk.exe" "$aqui/instalador.cs"
truncate -s 1100000 "$dir/rustdesk.exe"
exec python3 -m http.server --bind 127.0.0.1 --directory "$dir" "${1:-30080}"
