#!/usr/bin/env bash
# Starts one of the two programs here under Mono, with the stand-ins of this folder (see README):
#   stubs/arrancar.sh tec_balanza      (the tray program)
#   stubs/arrancar.sh config           (the login window)
# Without a display it runs under xvfb-run. A new balanza.json takes RustDesk from the local
# stand-in (stubs/rustdesk/servir.sh), never from the official address.
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
programa=${1:?use: arrancar.sh tec_balanza|config}
make -s -C "$raiz/stubs"
dotnet build -v q "$raiz/$programa" >/dev/null
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
cd "$raiz/bin"
[ -f balanza.json ] || echo '{"rustdeskUrl": "http://127.0.0.1:30080/rustdesk.exe"}' > balanza.json
export LD_PRELOAD="$raiz/stubs/balanza/pty.so $raiz/stubs/navegador/navegador.so"
export NAVEGADOR="$raiz/stubs/navegador/navegador.sh"
export BALANZA_CENTRAL_URL=${BALANZA_CENTRAL_URL:-http://127.0.0.1:30090/caja/api/empresa.php}
if [ -n "$DISPLAY" ]; then exec mono "$programa.exe"; else exec xvfb-run -a mono "$programa.exe"; fi
