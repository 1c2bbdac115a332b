#!/bin/sh
# Stand-in for the browser (there is none here), part two (part one is navegador.c): run with
# the URL that the program opens, it writes it to $NAVEGADOR_LOG (default /tmp/navegador.log)
# and to standard output, where a person can take it to a real browser.
echo "$1" | tee -a "${NAVEGADOR_LOG:-/tmp/navegador.log}"
