# Stand-in for videtor's engine, the video editor's web server that the installer lays out as server.py.
# It serves a page on 127.0.0.1 at $REEL_PORT, opens it in the browser unless given --no-browser,
# and exits with code N when /exit/N is requested.
import http.server, os, sys, webbrowser

port = int(os.environ["REEL_PORT"])


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.end_headers()
        self.wfile.write(b"videtor")
        self.wfile.flush()
        if self.path.startswith("/exit/"):
            os._exit(int(self.path[6:]))


server = http.server.HTTPServer(("127.0.0.1", port), Handler)
if "--no-browser" not in sys.argv:
    webbrowser.open("http://127.0.0.1:%d/" % port)
server.serve_forever()
