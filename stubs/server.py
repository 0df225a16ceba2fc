# Stand-in for the scanning server: stores each POSTed scan body as a file in FOLDER.
# Usage: python3 stubs/server.py PORT FOLDER
import http.server, os, sys, time

class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        with open(os.path.join(sys.argv[2], 'scan-%d.xml' % time.time_ns()), 'wb') as f:
            f.write(body)
        self.send_response(200)
        self.end_headers()

os.makedirs(sys.argv[2], exist_ok=True)
http.server.HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
