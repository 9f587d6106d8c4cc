#!/usr/bin/env python3
"""Stand-in for the update server https://update.sylevo.com: serves the folder named by its argument
over TLS on 127.0.0.1:443 with the certificate that stubs/setup.sh makes for update.sylevo.com."""
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "cert.pem"), os.path.join(here, "key.pem"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving", flush=True)
server.serve_forever()
