#!/usr/bin/env python3
# Stand-in for GitHub (release downloads, their asset hosts, the REST API's release endpoints) and the
# app's download host, on https://127.0.0.1:443. Every answer is computed at request time from what
# stubs/catalog built (stubs/catalog/out) and what stubs/app-release publishes (out/app-release).
import base64, datetime, http.server, json, os, ssl, subprocess, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(os.path.dirname(HERE))
CATALOG = os.path.join(ROOT, "stubs", "catalog", "out")
PACKAGES = os.path.join(CATALOG, "packages")
APP_RELEASE = os.path.join(HERE, "out", "app-release")
TOOLS = "/otherdata/tools/"
FEED = "MIRINOR-OpenXR-FG-Switcher.providers-v2.json"
APP_DESCRIPTION = "MIRINOR-OpenXR-FG-Switcher.release.json"
ASSETS = "https://release-assets.githubusercontent.com/github-production-release-asset/"


def inside(folder, relative):
    """The file at folder/relative, or None when it is missing or lies outside folder."""
    path = os.path.realpath(os.path.join(folder, relative))
    return path if path.startswith(os.path.realpath(folder) + os.sep) and os.path.isfile(path) else None


def releases():
    """The feed's releases as GitHub lists them, newest first; catalog order is release order."""
    with open(os.path.join(CATALOG, "feed.signed.json"), "rb") as file:
        document = json.loads(base64.b64decode(json.load(file)["Payload"]))
    listed = []
    for index, release in enumerate(document["Releases"]):
        owner, name, _, _, tag, _ = urllib.parse.urlsplit(release["Url"]).path.strip("/").split("/")
        published = datetime.datetime(2025, 1, 1, tzinfo=datetime.timezone.utc) + datetime.timedelta(days=index)
        listed.append((owner + "/" + name, {"tag_name": tag, "draft": False, "prerelease": release["Prerelease"],
                                                   "published_at": published.strftime("%Y-%m-%dT%H:%M:%SZ")}))
    return listed[::-1]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "MIRINOR-stand-in"

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        path, query = urllib.parse.unquote(url.path), urllib.parse.parse_qs(url.query)
        try:
            if host == "github.com" and "/releases/download/" in path:
                # GitHub answers a release download with a redirect to its asset host.
                return self.redirect(ASSETS + path.lstrip("/")) if inside(PACKAGES, path.lstrip("/")) else self.missing()
            if host == "github.com" and "/archive/refs/tags/" in path and path.endswith(".zip"):
                # Source archives of a tag come from codeload.github.com.
                repository, tag = path.strip("/").split("/archive/refs/tags/")
                return self.redirect(f"https://codeload.github.com/{repository}/zip/refs/tags/{tag[:-4]}")
            if host in ("objects.githubusercontent.com", "release-assets.githubusercontent.com"):
                return self.file(inside(PACKAGES, path.split("/github-production-release-asset/", 1)[-1]))
            if host == "api.github.com" and path.startswith("/repos/"):
                return self.api(path[len("/repos/"):], query)
            if host == "switcher-downloads.example" and path == TOOLS + FEED:
                return self.file(os.path.join(CATALOG, "feed.signed.json"))
            if host == "switcher-downloads.example" and path.startswith(TOOLS):
                # The app release is published from the built app on its first request.
                if not os.path.isfile(os.path.join(APP_RELEASE, APP_DESCRIPTION)):
                    subprocess.run(["python3", os.path.join(ROOT, "stubs", "app-release", "publish.py"), APP_RELEASE], capture_output=True)
                return self.file(inside(APP_RELEASE, path[len(TOOLS):]))
        except (OSError, ValueError, KeyError):
            pass
        self.missing()

    def api(self, path, query):
        repository, _, endpoint = path.rpartition("/releases")
        listed = [release for name, release in releases() if name == repository]
        if not listed or endpoint not in ("", "/latest"):
            return self.missing()
        if endpoint == "/latest":
            # The latest release is the newest one that is neither a draft nor a prerelease.
            latest = [release for release in listed if not release["draft"] and not release["prerelease"]]
            return self.json(latest[0]) if latest else self.missing()
        self.json(listed[:min(int(query.get("per_page", ["30"])[0]), 100)])

    def json(self, value):
        # The API sends its JSON chunked, without a Content-Length.
        body = json.dumps(value, indent=2).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Transfer-Encoding", "chunked")
        self.end_headers()
        self.wfile.write(b"%x\r\n%s\r\n0\r\n\r\n" % (len(body), body))

    def file(self, path):
        if not path or not os.path.isfile(path):
            return self.missing()
        with open(path, "rb") as file:
            body = file.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def redirect(self, location):
        self.send_response(302)
        self.send_header("Location", location)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def missing(self):
        body = b'{"message": "Not Found"}'
        self.send_response(404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "out", "server.pem"), os.path.join(HERE, "out", "server.key"))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    # The handshake runs on each connection's own thread, so one slow client holds up no other.
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    with open(os.path.join(HERE, "out", "server.pid"), "w") as file:
        file.write(str(os.getpid()))
    server.serve_forever()
