# Stand-in for the vendor's licence server, which can't be had here. It answers every request,
# whatever its path, with 403 and "refused": it serves no versions document, grants no key,
# confirms no registration and accepts no rebinding. It listens on 127.0.0.1 at the port given.
# Usage: python3 stubs/licence_server.py PORT
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refusal(BaseHTTPRequestHandler):
    def refuse(self):
        body = b'refused\n'
        self.send_response(403)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = refuse


HTTPServer(('127.0.0.1', int(sys.argv[1])), Refusal).serve_forever()
