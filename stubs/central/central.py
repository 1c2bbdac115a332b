#!/usr/bin/env python3
# Stand-in for the central server, which can't be reached here (see README).
# On 127.0.0.1 it answers GET /caja/api/empresa.php?empresa=N from empresas.json beside it,
# compact as ClienteEmpresa.Buscar reads it: {"ok":true,"nombre":...,"rsocial":...,"rut":...},
# or {"ok":false} for a code it doesn't have.
# Use: python3 stubs/central/central.py [PORT]   (PORT defaults to 30090) and start tec_balanza with
#   BALANZA_CENTRAL_URL=http://127.0.0.1:PORT/caja/api/empresa.php
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

RUTA = "/caja/api/empresa.php"
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "empresas.json"), encoding="utf-8") as f:
    EMPRESAS = json.load(f)


class Central(BaseHTTPRequestHandler):
    def do_GET(self):
        pedido = urlparse(self.path)
        if pedido.path != RUTA:
            self.send_error(404)
            return
        empresa = EMPRESAS.get(parse_qs(pedido.query).get("empresa", [""])[0])
        respuesta = dict(ok=True, **empresa) if empresa else {"ok": False}
        cuerpo = json.dumps(respuesta, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)


HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 30090), Central).serve_forever()
