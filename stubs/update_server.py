# Stand-in for the update server at http://updates.example/ClientInstallation/: serves SERVED on 127.0.0.1:PORT.
import http.server, os, sys, urllib.parse, zlib

served, port = sys.argv[1], int(sys.argv[2])


def crcs():
    lines = []
    for folder, dirs, files in sorted(os.walk(served)):
        rel = os.path.relpath(folder, served).replace(os.sep, "/")
        for name in sorted(files):
            with open(os.path.join(folder, name), "rb") as f:
                crc = zlib.crc32(f.read())
            lines.append(("root" if rel == "." else "/" + rel + "/") + ";" + name + ";" + format(crc, "08x") + "\n")
    return "".join(lines).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        rel = path.removeprefix("/ClientInstallation/")
        file = os.path.join(served, rel)
        if rel == "ServerCRCs.dat":
            body = crcs()
        elif path.startswith("/ClientInstallation/") and os.path.isfile(file):
            with open(file, "rb") as f:
                body = f.read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
