"""Stand-in for the maker's update service (OSSService.asmx), which can't be had here.

Serves the zips of FOLDER on 127.0.0.1:PORT (0 picks a free port; the port is printed on the first line):
  .../GetProductUpdateToolUrl?file_name=X  the service's JSON, with the URL of X.zip when FOLDER holds it,
                                           else ResultCode "0" and a ResultMsg
  /X.zip                                   the zip, with HEAD (Content-Length) and GET honouring Range (206)
The program reaches it with http_proxy=http://127.0.0.1:PORT, so request paths may be absolute URLs.

usage: python3 update_server.py PORT FOLDER
"""
import json
import os
import re
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self.answer(True)

    def do_HEAD(self):
        self.answer(False)

    def answer(self, with_body):
        url = urlsplit(self.path)
        if url.path.endswith("/GetProductUpdateToolUrl"):
            name = parse_qs(url.query).get("file_name", [""])[0]
            zip_path = os.path.join(FOLDER, name + ".zip")
            if name and os.path.isfile(zip_path):
                version = time.strftime("%Y%m%d%H%M%S", time.localtime(os.path.getmtime(zip_path)))
                file_url = "http://127.0.0.1:%d/%s.zip" % (self.server.server_port, name)
                data = {"ResultCode": "1", "ResultMsg": "", "file": [{"file_url": file_url, "Version_no": version}]}
            else:
                data = {"ResultCode": "0", "ResultMsg": "没有%s的更新包" % name, "file": []}
            body = json.dumps(data, ensure_ascii=False).encode("utf-8")
            return self.send(200, body, {"Content-Type": "application/json; charset=utf-8"}, with_body)
        path = os.path.join(FOLDER, os.path.basename(unquote(url.path)))
        if not path.endswith(".zip") or not os.path.isfile(path):
            return self.send(404, b"not found", {}, with_body)
        with open(path, "rb") as f:
            body = f.read()
        size = len(body)
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if not match:
            return self.send(200, body, {"Content-Type": "application/zip"}, with_body)
        start = int(match.group(1))
        end = min(int(match.group(2) or size - 1), size - 1)
        if start > end:
            return self.send(416, b"", {"Content-Range": "bytes */%d" % size}, with_body)
        headers = {"Content-Type": "application/zip", "Content-Range": "bytes %d-%d/%d" % (start, end, size)}
        self.send(206, body[start:end + 1], headers, with_body)

    def send(self, status, body, headers, with_body):
        self.send_response(status)
        for key, value in headers.items():
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if with_body:
            self.wfile.write(body)


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(server.server_port, flush=True)
    server.serve_forever()
