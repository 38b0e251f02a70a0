# Stand-in for the Internet that WelvaTra's web check reaches: an HTTP server on 127.0.0.1 that
# answers any GET with 200. Reached as the proxy (http_proxy=http://127.0.0.1:PORT); it prints
# the port it listens on.
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = b"<html><body>Internet stand-in</body></html>"
        self.send_response(200)
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()
