#!/usr/bin/env bash
# Stand-in scale (no scale can be attached here), part one (part two is pty.c).
# socat makes a pseudo-terminal pair: PORT is the end tec_balanza opens (e.g. /dev/ttyUSB9),
# /tmp/balanza-<name of PORT> the other end (outside /dev: no program takes it for a port).
# Like a scale, it sends there the last line read from its input (e.g. "ST,GS,+  1,234 kg"),
# with CR LF, twice a second, until it is stopped.
# Use: stubs/balanza/balanza.sh /dev/ttyUSB9   then type a line for each new weight.
puerto=${1:?use: balanza.sh PUERTO}
entrada=/tmp/balanza-$(basename "$puerto")
socat pty,raw,echo=0,link="$puerto" pty,raw,echo=0,link="$entrada" &
trap 'kill $! 2>/dev/null' EXIT
while [ ! -e "$entrada" ]; do sleep 0.1; done
exec 3>"$entrada"
linea="" fin=""
while :; do
    if [ -n "$fin" ]; then sleep 0.5
    elif read -r -t 0.5 nueva; then linea=$nueva
    elif [ $? -le 128 ]; then fin=1
    fi
    [ -n "$linea" ] && printf '%s\r\n' "$linea" >&3
done
