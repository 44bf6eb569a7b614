#!/usr/bin/env python3
# A stand-in for the internet: an HTTP proxy on 127.0.0.1 that answers CONNECT with TLS under a
# certificate for the asked host, signed by its own CA, and serves the release servers the program
# asks (GitHub, its API and PowerShell's metadata.json, python.org, the VS Code update service,
# herdr, the AI agents' version answers, Hugging Face, NVIDIA's CUDA redist). Used here because
# this machine reaches no release server. Every answer (versions, listings, JSON, digests, sums,
# archives) is computed from the data file given with --data; nothing here connects anywhere else.
#
#   python3 stubs/net/standin.py --port 8899 --data stubs/net/releases.json
#
# prints the CA and the variables that point the program at it (HTTPS_PROXY, HTTP_PROXY, NO_PROXY,
# SSL_CERT_FILE). Needs python3 and the openssl command.

import argparse
import gzip
import hashlib
import html
import http.server
import io
import json
import os
import re
import socketserver
import ssl
import subprocess
import sys
import tarfile
import tempfile
import threading
import urllib.parse
import zipfile

STAMP = (2026, 1, 1, 0, 0, 0)  # fixed times inside archives, so the same data gives the same bytes


class Data:
    """The data file, read again whenever it changes."""

    def __init__(self, path):
        self.path, self.mtime, self.value, self.lock = path, None, {}, threading.Lock()

    def get(self):
        with self.lock:
            mtime = os.stat(self.path).st_mtime_ns
            if mtime != self.mtime:
                with open(self.path, encoding="utf-8") as f:
                    self.value = json.load(f)
                self.mtime = mtime
            return self.value


# ── asset bytes ───────────────────────────────────────────────────────────────────────────────
# An asset spec is: a list of paths (a zip or tar.gz holding those files), a number (that many
# bytes), "sums" (sha256 lines of the other assets beside it), or null (a small file). "where" (a
# release, a version) goes into the bytes too, so a new version of a same-named file is new bytes.

def content(name, path):
    return f"stand-in {path} from {name}\n".encode()


def build(name, spec, siblings, where):
    if spec == "sums":
        return "".join(f"{sha256(build(n, s, siblings, where))}  {n}\n"
                       for n, s in siblings.items() if s != "sums").encode()
    name = f"{where}/{name}"
    if isinstance(spec, int):
        return hashlib.shake_256(name.encode()).digest(spec)
    if isinstance(spec, list):
        out = io.BytesIO()
        if name.endswith((".tar.gz", ".tgz")):
            with gzip.GzipFile(fileobj=out, mode="wb", mtime=0) as gz:
                with tarfile.open(fileobj=gz, mode="w", format=tarfile.USTAR_FORMAT) as tar:
                    for path in spec:
                        data = content(name, path)
                        info = tarfile.TarInfo(path)
                        info.size, info.mtime, info.mode = len(data), 1767225600, 0o755
                        tar.addfile(info, io.BytesIO(data))
        else:
            with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as zf:
                for path in spec:
                    zf.writestr(zipfile.ZipInfo(path, STAMP), content(name, path))
        return out.getvalue()
    return content(name, name)


def sha256(data):
    return hashlib.sha256(data).hexdigest()


# ── answers ───────────────────────────────────────────────────────────────────────────────────

class Answer:
    def __init__(self, status=200, body=b"", kind="application/octet-stream", location=None):
        if isinstance(body, str):
            body = body.encode()
        self.status, self.body, self.kind, self.location = status, body, kind, location


def text(body, kind="text/plain; charset=utf-8"):
    return Answer(200, body, kind)


def as_json(value, status=200):
    return Answer(status, json.dumps(value, indent=2), "application/json; charset=utf-8")


def redirect(url):
    return Answer(302, b"", "text/html; charset=utf-8", url)


def missing(what=""):
    return Answer(404, f"Not Found {what}\n", "text/plain; charset=utf-8")


def listing(title, names):
    rows = "".join(f'<a href="{html.escape(n)}">{html.escape(n)}</a>{" " * max(1, 50 - len(n))}01-Jan-2026 00:00    -\n'
                   for n in names)
    return text(f"<html>\n<head><title>Index of {title}</title></head>\n<body>\n<h1>Index of {title}</h1><hr><pre>"
                f'<a href="../">../</a>\n{rows}</pre><hr></body>\n</html>\n', "text/html")


def releases(data, repo):
    for name, found in data.get("github", {}).items():
        if name.lower() == repo.lower():
            return name, found
    return repo, None


def latest(found):
    return next((r for r in found if not r.get("prerelease")), None)


def release_json(repo, r):
    assets = []
    for i, (name, spec) in enumerate(r["assets"].items()):
        body = build(name, spec, r["assets"], repo + "/" + r["tag"])
        assets.append({"url": f"https://api.github.com/repos/{repo}/releases/assets/{i + 1}", "id": i + 1, "name": name,
                       "content_type": "application/octet-stream", "state": "uploaded", "size": len(body),
                       "digest": "sha256:" + sha256(body),
                       "browser_download_url": f"https://github.com/{repo}/releases/download/{r['tag']}/{urllib.parse.quote(name)}"})
    return {"url": f"https://api.github.com/repos/{repo}/releases/tags/{r['tag']}",
            "html_url": f"https://github.com/{repo}/releases/tag/{r['tag']}", "tag_name": r["tag"], "name": r.get("name", r["tag"]),
            "draft": False, "prerelease": bool(r.get("prerelease")), "assets": assets}


def github(data, method, path, query):
    m = re.match(r"^/([^/]+)/([^/]+)/releases/(latest|tag/([^/]+)|expanded_assets/([^/]+)|download/([^/]+)/([^/]+))/?$", path)
    if not m:
        return missing(path)
    repo, found = releases(data, f"{m[1]}/{m[2]}")
    if found is None:
        return missing(repo)
    if m[3] == "latest":
        r = latest(found)
        return redirect(f"https://github.com/{repo}/releases/tag/{r['tag']}") if r else redirect(f"https://github.com/{repo}/releases")
    tag = m[4] or m[5] or m[6]
    r = next((r for r in found if r["tag"] == tag), None)
    if r is None:
        return missing(tag)
    if m[4]:
        return text(f"<html><head><title>Release {html.escape(tag)} · {repo}</title></head><body>"
                    f'<include-fragment src="/{repo}/releases/expanded_assets/{tag}"></include-fragment></body></html>\n', "text/html")
    if m[5]:
        rows = []
        for name, spec in r["assets"].items():
            body = build(name, spec, r["assets"], repo + "/" + r["tag"])
            rows.append(f'  <li class="Box-row d-flex flex-column flex-md-row">\n'
                        f'    <div class="d-flex flex-justify-start col-12 col-lg-9">\n'
                        f'      <a href="/{repo}/releases/download/{tag}/{urllib.parse.quote(name)}" rel="nofollow" data-turbo="false" class="Truncate">\n'
                        f'        <span class="Truncate-text text-bold">{html.escape(name)}</span></a>\n    </div>\n'
                        f'    <div class="d-flex flex-auto flex-justify-end col-md-4">\n'
                        f'      <span class="Truncate text-mono text-small color-fg-muted"><span class="Truncate-text">sha256:{sha256(body)}</span></span>\n'
                        f'      <span class="color-fg-muted text-sm-left flex-auto ml-md-3 nowrap">{len(body)} Bytes</span>\n    </div>\n  </li>\n')
        for kind in ("zip", "tar.gz"):
            rows.append(f'  <li class="Box-row d-flex flex-column flex-md-row">\n'
                        f'      <a href="/{repo}/archive/refs/tags/{tag}.{kind}" rel="nofollow" class="Truncate">Source code ({kind})</a>\n  </li>\n')
        return text(f'<div class="Box Box--condensed mt-3">\n<ul>\n{"".join(rows)}</ul>\n</div>\n', "text/html")
    name = urllib.parse.unquote(m[7])
    if name not in r["assets"]:
        return missing(name)
    return Answer(200, build(name, r["assets"][name], r["assets"], repo + "/" + r["tag"]))


def api_github(data, method, path, query):
    m = re.match(r"^/repos/([^/]+)/([^/]+)/releases(?:/(latest)|/tags/([^/]+))?/?$", path)
    if not m:
        return as_json({"message": "Not Found"}, 404)
    repo, found = releases(data, f"{m[1]}/{m[2]}")
    if found is None:
        return as_json({"message": "Not Found"}, 404)
    if m[3]:
        r = latest(found)
    elif m[4]:
        r = next((r for r in found if r["tag"] == urllib.parse.unquote(m[4])), None)
    else:
        return as_json([release_json(repo, r) for r in found])
    return as_json(release_json(repo, r)) if r else as_json({"message": "Not Found"}, 404)


def raw_github(data, method, path, query):
    """PowerShell's tools/metadata.json, from its releases: "lts": true marks the LTS ones."""
    m = re.match(r"^/([^/]+)/([^/]+)/[^/]+/tools/metadata\.json$", path)
    repo, found = releases(data, f"{m[1]}/{m[2]}") if m else (path, None)
    if found is None:
        return missing(path)
    stable = latest(found)
    preview = next((r for r in found if r.get("prerelease")), None)
    lts = [r["tag"] for r in found if r.get("lts")]
    return as_json({"StableReleaseTag": stable and stable["tag"], "PreviewReleaseTag": preview and preview["tag"],
                    "ReleaseTag": stable and stable["tag"], "LTSReleaseTag": lts,
                    "LTSRelease": {"Latest": bool(stable and stable.get("lts")), "Package": bool(lts)},
                    "StableRelease": {"Latest": True, "Package": bool(stable)}})


def python_org(data, method, path, query):
    versions = data.get("python", {})
    if path == "/ftp/python/":
        return listing(path, [v + "/" for v in sorted(versions)])
    m = re.match(r"^/ftp/python/([^/]+)/([^/]*)$", path)
    if not m or m[1] not in versions:
        return missing(path)
    files = versions[m[1]]
    if not m[2]:
        return listing(path, sorted(files))
    return Answer(200, build(m[2], files[m[2]], files, m[1])) if m[2] in files else missing(m[2])


def vscode(data, method, path, query):
    code = data.get("vscode", {})
    version = code.get("version", "")
    commit = hashlib.sha1(version.encode()).hexdigest()

    def file_of(platform):
        found = code.get("assets", {}).get(platform, {})
        return next(iter(found.items()), (None, None))

    m = re.match(r"^/api/update/([^/]+)/stable/latest$", path)
    if m:
        name, spec = file_of(m[1])
        if name is None:
            return Answer(204)
        body = build(name, spec, {}, version)
        return as_json({"url": f"https://update.code.visualstudio.com/stable/{commit}/{name}", "name": version,
                        "version": commit, "productVersion": version, "hash": hashlib.sha1(body).hexdigest(),
                        "timestamp": 1767225600000, "sha256hash": sha256(body), "supportsFastUpdate": True})
    m = re.match(r"^/latest/([^/]+)/stable$", path)
    if m:
        name, _ = file_of(m[1])
        return redirect(f"https://update.code.visualstudio.com/stable/{commit}/{name}") if name else missing(m[1])
    m = re.match(rf"^/stable/{commit}/([^/]+)$", path)
    if m:
        for files in code.get("assets", {}).values():
            if m[1] in files:
                return Answer(200, build(m[1], files[m[1]], files, version))
    return missing(path)


def herdr(data, method, path, query):
    m = re.match(r"^/([^/]+)/(latest\.json|([^/]+)/([^/]+))$", path)
    component = data.get("herdr", {}).get(m[1]) if m else None
    if component is None:
        return missing(path)
    version = component["version"]
    if m[2] == "latest.json":
        targets = {}
        for target, files in component["assets"].items():
            name, spec = next(iter(files.items()))
            targets[target] = {"url": f"https://releases.herdr.dev/{m[1]}/{version}/{name}",
                               "sha256": sha256(build(name, spec, files, m[1] + "/" + version))}
        return as_json({"version": version, "targets": targets})
    if m[3] != version:
        return missing(path)
    for files in component["assets"].values():
        if m[4] in files:
            return Answer(200, build(m[4], files[m[4]], files, m[1] + "/" + version))
    return missing(m[4])


# The agents' "latest version" answers: plain text for two of them, JSON for the other two.
def agent(key, shape):
    def answer(data, method, path, query):
        version = data.get("agents", {}).get(key)
        if version is None:
            return missing(key)
        if shape == "text":
            return text(version + "\n")
        return as_json({shape: ("rust-v" if shape == "tag_name" else "") + version})
    return answer


def huggingface(data, method, path, query):
    models = data.get("huggingface", {})
    m = re.match(r"^/api/models/([^/]+/[^/]+)$", path)
    if m:
        files = models.get(m[1])
        if files is None:
            return as_json({"error": "Repository not found"}, 404)
        siblings = []
        for name, spec in files.items():
            body = build(name, spec, files, m[1])
            row = {"rfilename": name, "blobId": hashlib.sha1(body).hexdigest(), "size": len(body)}
            if isinstance(spec, int):
                row["lfs"] = {"sha256": sha256(body), "size": len(body), "pointerSize": 134}
            siblings.append(row)
        return as_json({"id": m[1], "modelId": m[1], "sha": revision(m[1], files), "private": False, "siblings": siblings})
    m = re.match(r"^/([^/]+/[^/]+)/resolve/([^/]+)/(.+)$", path)
    files = models.get(m[1]) if m else None
    if files is None or m[2] not in ("main", revision(m[1], files)):
        return missing(path)
    name = urllib.parse.unquote(m[3])
    return Answer(200, build(name, files[name], files, m[1])) if name in files else missing(name)


def revision(repo, files):
    return hashlib.sha1(json.dumps([repo, files], sort_keys=True).encode()).hexdigest()


def nvidia(data, method, path, query):
    releases_ = data.get("nvidia", {})
    m = re.match(r"^/compute/cuda/redist/redistrib_([^/]+)\.json$", path)
    if m:
        release = releases_.get(m[1])
        if release is None:
            return missing(path)
        manifest = {"release_date": "2026-01-01", "release_label": m[1], "release_product": "cuda"}
        for component, part in release.items():
            name, spec = cuda_archive(component, part)
            body = build(name, spec, {}, m[1])
            manifest[component] = {"name": component, "license": "CUDA Toolkit", "version": part["version"],
                                   "windows-x86_64": {"relative_path": f"{component}/windows-x86_64/{name}", "sha256": sha256(body),
                                                      "md5": hashlib.md5(body).hexdigest(), "size": str(len(body))}}
        return as_json(manifest)
    m = re.match(r"^/compute/cuda/redist/([^/]+)/windows-x86_64/([^/]+)$", path)
    if m:
        for label, release in releases_.items():
            if m[1] in release:
                name, spec = cuda_archive(m[1], release[m[1]])
                if name == m[2]:
                    return Answer(200, build(name, spec, {}, label))
    return missing(path)


def cuda_archive(component, part):
    stem = f"{component}-windows-x86_64-{part['version']}-archive"
    return stem + ".zip", [f"{stem}/{p}" for p in ["LICENSE"] + part["files"]]


HOSTS = {
    "github.com": github,
    "api.github.com": api_github,
    "raw.githubusercontent.com": raw_github,
    "www.python.org": python_org,
    "update.code.visualstudio.com": vscode,
    "releases.herdr.dev": herdr,
    "downloads.claude.ai": agent("claude", "text"),
    "releases.openai.com": agent("codex", "tag_name"),
    "x.ai": agent("grok", "text"),
    "antigravity-cli-auto-updater-974169037036.us-central1.run.app": agent("antigravity", "version"),
    "huggingface.co": huggingface,
    "developer.download.nvidia.com": nvidia,
}


# ── certificates ──────────────────────────────────────────────────────────────────────────────

class Certificates:
    """Own CA (kept in the state folder, so SSL_CERT_FILE stays valid across restarts) and one
    certificate per asked host, made with the openssl command."""

    def __init__(self, state):
        self.state, self.lock, self.contexts = state, threading.Lock(), {}
        os.makedirs(state, exist_ok=True)
        self.ca, self.key = os.path.join(state, "ca.pem"), os.path.join(state, "ca.key")
        if not (os.path.exists(self.ca) and os.path.exists(self.key)):
            self.openssl("req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                         "-keyout", self.key, "-out", self.ca, "-days", "3650", "-subj", "/CN=SeldeVia net stand-in CA")
        self.hosts = tempfile.mkdtemp(prefix="hosts-", dir=state)

    def openssl(self, *args):
        subprocess.run(["openssl", *args], check=True, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE)

    def context(self, host):
        with self.lock:
            if host not in self.contexts:
                base = os.path.join(self.hosts, host)
                with open(base + ".ext", "w") as f:
                    f.write(f"subjectAltName=DNS:{host}\nbasicConstraints=CA:FALSE\n"
                            "keyUsage=critical,digitalSignature\nextendedKeyUsage=serverAuth\n")
                self.openssl("req", "-new", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                             "-keyout", base + ".key", "-out", base + ".csr", "-subj", f"/CN={host}")
                self.openssl("x509", "-req", "-in", base + ".csr", "-CA", self.ca, "-CAkey", self.key,
                             "-set_serial", "0x" + os.urandom(8).hex(), "-days", "365", "-extfile", base + ".ext", "-out", base + ".pem")
                context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                context.load_cert_chain(base + ".pem", base + ".key")
                self.contexts[host] = context
            return self.contexts[host]


# ── the proxy ─────────────────────────────────────────────────────────────────────────────────

class Serve(http.server.BaseHTTPRequestHandler):
    """Answers one request for self.host from the data."""
    protocol_version = "HTTP/1.1"
    scheme = "https"

    def answer(self, method):
        url = urllib.parse.urlsplit(self.path)
        try:
            found = HOSTS[self.host](self.server.data.get(), method, urllib.parse.unquote(url.path), url.query)
        except Exception as e:  # a data file that does not fit gives a 500, and the proxy goes on
            found = Answer(500, f"stand-in: {type(e).__name__}: {e}\n", "text/plain")
        self.send_response(found.status)
        if found.location:
            self.send_header("Location", found.location)
        self.send_header("Content-Type", found.kind)
        self.send_header("Content-Length", str(len(found.body)))
        self.end_headers()
        if method != "HEAD":
            self.wfile.write(found.body)

    def log_request(self, code="-", size="-"):
        sys.stderr.write(f"{self.command} {self.scheme}://{getattr(self, 'host', '')}{self.path} {code}\n")

    def log_message(self, format, *args):
        pass


class Site(Serve):
    """Requests inside a CONNECT tunnel, after TLS as the asked host."""

    def __init__(self, request, address, server, host):
        self.host = host
        super().__init__(request, address, server)

    def do_GET(self):
        self.answer("GET")

    def do_HEAD(self):
        self.answer("HEAD")


class Proxy(Serve):
    """The proxy itself: CONNECT for https, whole URLs for plain http."""
    scheme = "http"

    def refuse(self, why):
        sys.stderr.write(f"{self.command} {self.path} refused: {why}\n")
        self.close_connection = True
        self.send_response(502)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in HOSTS:
            return self.refuse("not a host this stand-in serves")
        self.close_connection = True
        self.send_response(200, "Connection Established")
        self.end_headers()
        try:
            tls = self.server.certificates.context(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write(f"CONNECT {self.path}: TLS failed: {e}\n")
            return
        Site(tls, self.client_address, self.server, host)

    def plain(self):
        url = urllib.parse.urlsplit(self.path)
        if url.scheme != "http" or url.hostname not in HOSTS:
            return self.refuse("not a host this stand-in serves")
        self.host, self.path = url.hostname, url.path + ("?" + url.query if url.query else "")
        self.answer(self.command)

    do_GET = do_HEAD = plain

    def log_request(self, code="-", size="-"):
        if self.command != "CONNECT":
            super().log_request(code, size)


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description="A stand-in for the internet: release servers answered from a data file.")
    parser.add_argument("--port", type=int, default=8899, help="port on 127.0.0.1; 0 takes a free one")
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "releases.json"))
    parser.add_argument("--state", default=os.path.join(tempfile.gettempdir(), "seldevia-net-standin"),
                        help="folder for the CA and the host certificates")
    args = parser.parse_args()
    server = Server(("127.0.0.1", args.port), Proxy)
    server.data = Data(args.data)
    server.data.get()
    server.certificates = Certificates(args.state)
    address = f"http://127.0.0.1:{server.server_address[1]}"
    print(f"net stand-in on {address}, CA {server.certificates.ca}, data {os.path.abspath(args.data)}")
    # NO_PROXY keeps the program's own loopback calls (local AI servers) off the proxy.
    print(f"export HTTPS_PROXY={address} HTTP_PROXY={address} NO_PROXY=127.0.0.1,localhost SSL_CERT_FILE={server.certificates.ca}",
          flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
