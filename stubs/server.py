#!/usr/bin/env python3
"""Stand-in server: replaces the outside services that PCL一键安装助手 talks to, on 127.0.0.1.

The program is pointed here by its HostOverride setting: https://HOST/PATH?Q is requested as
http://127.0.0.1:PORT/HOST/PATH?Q. Everything is computed from the content folder:
  CONTENT/HOST/PATH                          any file, served as it is (a folder answers with a listing)
  CONTENT/pan.quark.cn/s/<id>/               a share of the net-disk: its files, newest first; _author.txt = sharer
  CONTENT/github.com/<o>/<r>/releases/download/<tag>/   a GitHub release: its assets, newest first;
                                             _release.json = {"name", "body", "prerelease"} (optional)
Computed answers: the share token / file list / download address API (drive-pc.quark.cn), the GitHub
releases API (api.github.com), and mirror prefixes (/<mirror host>/https://github.com/...).
Failure option: a first path segment "fail:HOST[,HOST]" makes those hosts answer 503, e.g. a
HostOverride of http://127.0.0.1:PORT/fail:github.com drives the mirror fallback.
What the content does not hold answers 404.
"""
import hashlib, json, os, sys, urllib.parse
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

CONTENT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), 'content'))
SHARE_API = '/1/clouddrive/share/sharepage/'


def sha256(path):
    h = hashlib.sha256()
    with open(path, 'rb') as f:
        for b in iter(lambda: f.read(1 << 16), b''):
            h.update(b)
    return h.hexdigest()


def entries(folder):
    """Files of a folder that are not metadata (_*), newest first."""
    names = [n for n in os.listdir(folder) if not n.startswith('_') and os.path.isfile(os.path.join(folder, n))]
    return sorted(names, key=lambda n: (-os.path.getmtime(os.path.join(folder, n)), n))


def share_dir(pwd_id):
    d = os.path.join(CONTENT, 'pan.quark.cn', 's', os.path.basename(pwd_id or ''))
    return d if pwd_id and os.path.isdir(d) else None


def stoken(pwd_id):
    return hashlib.sha256(('stoken:' + pwd_id).encode()).hexdigest()[:24]


def fid(pwd_id, name):
    return hashlib.sha1((pwd_id + '/' + name).encode('utf-8')).hexdigest()


def releases(owner, repo):
    base = os.path.join(CONTENT, 'github.com', owner, repo, 'releases', 'download')
    if not os.path.isdir(base):
        return None
    tags = sorted(os.listdir(base), key=lambda t: -os.path.getmtime(os.path.join(base, t)))
    out = []
    for tag in tags:
        d = os.path.join(base, tag)
        meta = {}
        if os.path.isfile(os.path.join(d, '_release.json')):
            with open(os.path.join(d, '_release.json'), encoding='utf-8') as f:
                meta = json.load(f)
        assets = [{'name': n, 'size': os.path.getsize(os.path.join(d, n)), 'digest': 'sha256:' + sha256(os.path.join(d, n)),
                   'browser_download_url': 'https://github.com/%s/%s/releases/download/%s/%s' % (owner, repo, tag, urllib.parse.quote(n))}
                  for n in entries(d)]
        out.append({'tag_name': tag, 'name': meta.get('name', tag), 'body': meta.get('body', ''),
                    'prerelease': bool(meta.get('prerelease', False)), 'assets': assets})
    return out


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write('[stub] %s %s\n' % (self.command, urllib.parse.unquote(self.path)))

    def send(self, code, body, ctype='application/json; charset=utf-8'):
        if not isinstance(body, bytes):
            body = (json.dumps(body, ensure_ascii=False) if not isinstance(body, str) else body).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def do_GET(self):
        self.route(None)

    def do_HEAD(self):
        self.route(None)

    def do_POST(self):
        n = int(self.headers.get('Content-Length') or 0)
        raw = self.rfile.read(n) if n else b''
        try:
            self.route(json.loads(raw.decode('utf-8')) if raw else {})
        except ValueError:
            self.send(400, {'message': 'bad json'})

    def route(self, body):
        path, _, query = self.path.partition('?')
        parts = path.lstrip('/').split('/', 1)
        failing = set()
        if parts[0].startswith('fail:'):
            failing = set(urllib.parse.unquote(parts[0])[5:].split(','))
            parts = (parts[1] if len(parts) > 1 else '').split('/', 1)
        host, rest = parts[0], '/' + (parts[1] if len(parts) > 1 else '')
        if host in failing:
            return self.send(503, {'message': 'stand-in: %s made to fail' % host})
        self.serve(host, rest, urllib.parse.parse_qs(query), body)

    def serve(self, host, rest, q, body):
        # a mirror prefix: /<mirror host>/https://github.com/... fetches the inner address
        for scheme in ('/https:/', '/http:/'):
            if rest.startswith(scheme):
                inner = rest[len(scheme):].lstrip('/').split('/', 1)
                return self.serve(inner[0], '/' + (inner[1] if len(inner) > 1 else ''), q, body)
        if host == 'drive-pc.quark.cn' and rest.startswith(SHARE_API):
            return self.share_api(rest[len(SHARE_API):], q, body)
        if host == 'api.github.com' and rest.startswith('/repos/'):
            seg = rest.split('/')  # '', repos, owner, repo, releases[, latest]
            rel = releases(seg[2], seg[3]) if len(seg) >= 5 and seg[4] == 'releases' else None
            if rel is None:
                return self.send(404, {'message': 'Not Found'})
            if len(seg) == 5:
                return self.send(200, rel)
            if seg[5:] == ['latest']:
                stable = [r for r in rel if not r['prerelease']]
                return self.send(200, stable[0]) if stable else self.send(404, {'message': 'Not Found'})
            return self.send(404, {'message': 'Not Found'})
        f = os.path.normpath(os.path.join(CONTENT, host, urllib.parse.unquote(rest).lstrip('/')))
        if not f.startswith(CONTENT + os.sep) or host in ('', '..'):
            return self.send(404, {'message': 'Not Found'})
        if os.path.isdir(f):
            return self.send(200, '<html><body>' + ''.join('<p>%s</p>' % n for n in sorted(os.listdir(f))) + '</body></html>', 'text/html; charset=utf-8')
        if os.path.isfile(f):
            with open(f, 'rb') as fh:
                return self.send(200, fh.read(), 'application/octet-stream')
        self.send(404, {'message': 'Not Found'})

    def share_api(self, op, q, body):
        if body is None and op != 'detail':
            return self.send(405, {'message': 'POST only'})
        pwd_id = (body or {}).get('pwd_id') if op == 'token' else (q.get('pwd_id') or [''])[0]
        d = share_dir(pwd_id)
        if d is None:
            return self.send(404, {'status': 404, 'message': '分享不存在或已取消'})
        if op == 'token':
            author = ''
            if os.path.isfile(os.path.join(d, '_author.txt')):
                with open(os.path.join(d, '_author.txt'), encoding='utf-8') as f:
                    author = f.read().strip()
            return self.send(200, {'status': 200, 'data': {'stoken': stoken(pwd_id), 'author': {'nick_name': author}}})
        if (q.get('stoken') or [''])[0] != stoken(pwd_id):
            return self.send(401, {'status': 401, 'message': '访问令牌无效'})
        files = [{'fid': fid(pwd_id, n), 'file_name': n, 'size': os.path.getsize(os.path.join(d, n))} for n in entries(d)]
        if op == 'detail':
            return self.send(200, {'status': 200, 'data': {'list': files}})
        if op == 'download':
            wanted = body.get('fids') or []
            data = [{'fid': f['fid'], 'download_url': 'https://pan.quark.cn/s/%s/%s' % (pwd_id, urllib.parse.quote(f['file_name']))}
                    for f in files if f['fid'] in wanted]
            return self.send(200, {'status': 200, 'data': data})
        self.send(404, {'message': 'Not Found'})


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    srv = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    print('stand-in server on http://127.0.0.1:%d serving %s' % (srv.server_address[1], CONTENT), flush=True)
    srv.serve_forever()
