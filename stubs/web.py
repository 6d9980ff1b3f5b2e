#!/usr/bin/env python3
"""Stand-in web for WebScrapper: plays the sites the code names, which no machine here reaches.

An HTTP proxy on 127.0.0.1 (port from the command line) that programs use as their http_proxy.
It serves each request by its host name: static files from stubs/web/<host>/, the forum's login,
and the file-hosting sites of 003_uploaderralnofencom as shared/filehosts.md describes them.
HTTPS arrives as CONNECT host:443 and is answered with TLS, with a certificate for that host
signed by a throwaway CA that is made at start and added to Mono's trust store (cert-sync --user).
Uploaded files are kept in memory under a random code; any link that holds the code gives them back.
"""
import base64
import http.server
import os
import random
import re
import secrets
import ssl
import subprocess
import sys
import tempfile
import threading
import urllib.parse

WEB = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'web')
with open(os.path.join(WEB, 'accounts')) as f:
    ACCOUNTS = dict(line.split() for line in f if line.strip())
FILES = {}      # code -> (file name, bytes)
ISSUED = set()  # hidden form values handed out
SESSIONS = {}   # SESSID cookie -> user name
PENDING = {}    # upload key, uuid or ssd -> code, for sites that hand the link out later
CERTS = tempfile.mkdtemp(prefix='stand-in-certs-')
LOCK = threading.Lock()


def issue():
    value = secrets.token_hex(12)
    ISSUED.add(value)
    return value


def valid(user, password):
    return user in ACCOUNTS and ACCOUNTS[user] == password


def store(upload):
    code = secrets.token_hex(6)
    FILES[code] = upload
    return code


def openssl(*args):
    subprocess.run(['openssl', *args], cwd=CERTS, check=True, capture_output=True)


def make_ca():
    openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', 'ca.key', '-out', 'ca.pem',
            '-days', '2', '-subj', '/CN=WebScrapper stand-in CA ' + secrets.token_hex(4))
    subprocess.run(['cert-sync', '--user', os.path.join(CERTS, 'ca.pem')], check=True,
                   capture_output=True)


def cert_for(host):
    with LOCK:
        if not os.path.exists(os.path.join(CERTS, host + '.pem')):
            with open(os.path.join(CERTS, host + '.ext'), 'w') as f:
                f.write('subjectAltName=DNS:%s\n' % host)
            openssl('req', '-newkey', 'rsa:2048', '-nodes', '-keyout', host + '.key', '-out',
                    host + '.csr', '-subj', '/CN=' + host)
            openssl('x509', '-req', '-in', host + '.csr', '-CA', 'ca.pem', '-CAkey', 'ca.key',
                    '-CAcreateserial', '-out', host + '.pem', '-days', '2', '-extfile', host + '.ext')
    return os.path.join(CERTS, host + '.pem'), os.path.join(CERTS, host + '.key')


def multipart(body, boundary):
    """Splits a multipart/form-data body into its fields and its files (name -> (file name, bytes))."""
    fields, files = {}, {}
    for part in body.split(b'--' + boundary)[1:-1]:
        head, _, data = part[2:-2].partition(b'\r\n\r\n')
        head = head.decode('utf-8', 'replace')
        name = re.search(r'name="([^"]*)"', head).group(1)
        filename = re.search(r'filename="([^"]*)"', head)
        if filename:
            files[name] = (filename.group(1), data)
        else:
            fields[name] = data.decode('utf-8', 'replace')
    return fields, files


XFS_PAGE = '''<html><body>
<form name="file" enctype="multipart/form-data" action="http://%(upload)s/cgi-bin/upload.cgi?upload_id=" method="post" onSubmit="return StartUpload(this);">
<input type="hidden" name="upload_type" value="file">
<input type="hidden" name="sess_id" value="%(sess)s">
<input type="hidden" name="srv_tmp_url" value="%(tmp)s">
<input type="file" name="file_0"> <input type="checkbox" name="tos" value="1">
</form></body></html>'''


class Site(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    tunnel = None  # the host of a CONNECT tunnel that this handler reads from

    def log_message(self, *args):
        pass

    def do_CONNECT(self):
        host = self.path.split(':')[0]
        self.send_response(200, 'Connection established')
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*cert_for(host))
        try:
            connection = context.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            self.close_connection = True
            return
        type('Tunnel', (Site,), {'tunnel': host})(connection, self.client_address, self.server)
        connection.close()
        self.close_connection = True

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def reply(self, body, status=200, cookie=None, ctype='text/html'):
        if isinstance(body, str):
            body = body.encode()
        self.replied = True
        self.send_response(status)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        if cookie:
            self.send_header('Set-Cookie', cookie)
        self.end_headers()
        self.wfile.write(body)

    def login(self, user, password, domain):
        """Starts a session for a pair of the accounts file; None for a wrong pair."""
        if not valid(user, password):
            return None
        session = secrets.token_hex(16)
        SESSIONS[session] = user
        return 'SESSID=%s; Domain=.%s; Path=/' % (session, domain)

    def sign_in(self, user_field, password_field, page='<html><body>Welcome</body></html>'):
        """Signs in with the form's pair: the page and the session, or an error and no session."""
        cookie = self.login(self.form.get(user_field), self.form.get(password_field), self.site)
        if not cookie:
            return self.reply('<html><body>Wrong user name or password</body></html>', 403)
        self.reply(page, 200, cookie)

    def signed_in(self):
        cookies = dict(c.strip().partition('=')[::2] for c in self.headers.get('Cookie', '').split(';'))
        return cookies.get('SESSID') in SESSIONS

    def route(self):
        if self.tunnel:
            url = urllib.parse.urlsplit('https://' + self.tunnel + self.path)
        else:
            url = urllib.parse.urlsplit(self.path)
        self.host = (url.hostname or '').lower()
        self.site = '.'.join(self.host.split('.')[-2:])
        self.url, self.query = url, dict(urllib.parse.parse_qsl(url.query))
        self.form, self.files = {}, {}
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        ctype = self.headers.get('Content-Type', '')
        if 'multipart/form-data' in ctype:
            self.form, self.files = multipart(body, ctype.split('boundary=')[1].strip('"').encode())
        elif body:
            self.form = dict(urllib.parse.parse_qsl(body.decode()))
        if self.command == 'GET':
            for part in url.path.split('/') + [url.query]:
                if part in FILES:
                    return self.reply(FILES[part][1], ctype='application/octet-stream')
        self.replied = False
        handler = getattr(self, 'site_' + re.sub(r'\W', '_', self.site), None)
        if handler:
            handler()
        if not self.replied:
            self.static()

    def static(self):
        path = os.path.normpath(os.path.join(WEB, self.host, self.url.path.lstrip('/')))
        if os.path.isdir(path):
            path = os.path.join(path, 'index.html')
        if not path.startswith(WEB + os.sep) or not os.path.isfile(path):
            return self.reply('not found', 404)
        with open(path, 'rb') as f:
            self.reply(f.read(), ctype='application/octet-stream' if path.endswith('.zip') else 'text/html')

    # the forum of the console program

    def site_forum_example(self):
        if self.url.path != '/login':
            return
        cookie = self.login(self.form.get('username'), self.form.get('password'), self.site)
        text = 'Welcome back, %s.' % self.form['username'] if cookie else 'Wrong user name or password.'
        self.reply('<html><body><div style="padding-top: 2px; font-size: 12px;">%s</div></body></html>'
                   % text, cookie=cookie)

    # anonymous sites whose form posts to .../cgi-bin/upload.cgi?upload_id=

    def xfs(self, upload_host=None, tmp=None):
        upload_host = upload_host or 's1.' + self.site
        if self.url.path == '/cgi-bin/upload.cgi':
            tmp_ok = self.form.get('srv_tmp_url') == tmp if tmp else self.form.get('srv_tmp_url') in ISSUED
            if (not re.fullmatch(r'\d{12}', self.query.get('upload_id', '')) or 'file_0' not in self.files
                    or self.form.get('sess_id') not in ISSUED or not tmp_ok):
                return self.reply('upload refused', 403)
            return self.reply("<Form name='F1'><textarea name='fn'>%s</textarea></Form>" % store(self.files['file_0']))
        self.reply(XFS_PAGE % {'upload': upload_host, 'sess': issue(), 'tmp': tmp or issue()})

    site_hipfile_com = site_filecloud_ws = site_filedefend_com = site_tusfiles_net = xfs
    site_upafile_com = site_uppit_com = site_sendmyway_com = site_uptobox_com = xfs

    def site_uploadcore_com(self):
        self.xfs('s1.uploadcore.net')

    site_uploadcore_net = site_uploadcore_com

    def site_sharebeast_com(self):
        self.xfs(tmp='http://s1.sharebeast.com/tmp')

    # other anonymous sites

    def site_bitshare_com(self):
        names = ('APC_UPLOAD_PROGRESS', 'APC_UPLOAD_USERGROUP', 'UPLOAD_IDENTIFIER')
        if self.url.path == '/upload.php':
            if ('file[]' not in self.files or not re.fullmatch(r'undefined\d{12}', self.query.get('X-Progress-ID', ''))
                    or any(self.form.get(n) not in ISSUED for n in names)):
                return self.reply('upload refused', 403)
            code = store(self.files['file[]'])
            return self.reply('<textarea onClick="this.focus();this.select();">http://bitshare.com/files/%s/%s</textarea>'
                              '<textarea onClick="this.focus();this.select();">[URL=http://bitshare.com/files/%s]</textarea>'
                              % (code, self.files['file[]'][0], code))
        inputs = ''.join('<input type="hidden" name="%s" value="%s">' % (n, issue()) for n in names)
        self.reply('<form id="uploadform" action="http://s1.bitshare.com/upload.php" method="post" '
                   'enctype="multipart/form-data">%s<input type="file" name="file[]"></form>' % inputs)

    def site_depositfiles_com(self):
        limit = '10485760'
        if self.url.path == '/upload':
            upload = self.files.get('files')
            if (not upload or self.form.get('UPLOAD_IDENTIFIER') not in ISSUED or self.form.get('MAX_FILE_SIZE') != limit
                    or len(upload[1]) > int(limit) or self.form.get('go') != '1' or self.form.get('agree') != '1'):
                return self.reply('upload refused', 403)
            return self.reply("<script>parent.ud_download_url = 'http://depositfiles.com/files/%s';</script>" % store(upload))
        self.reply('<form id="upload_form" action="http://fileshare1.depositfiles.com/upload" method="post" '
                   'enctype="multipart/form-data"><input type="hidden" name="UPLOAD_IDENTIFIER" value="%s">'
                   '<input type="hidden" name="MAX_FILE_SIZE" value="%s"><input type="file" name="files"></form>'
                   % (issue(), limit))

    def site_sendspace_com(self):
        if self.url.path == '/upload':
            upload = self.files.get('upload_file[]')
            if (not upload or any(self.form.get(n) not in ISSUED for n in ('UPLOAD_IDENTIFIER', 'signature'))
                    or self.form.get('terms') != '1'):
                return self.reply('upload refused', 403)
            return self.reply('<a href="#" class="share link">http://www.sendspace.com/file/%s</a>' % store(upload))
        values = {'id="DRAG_URL"': 'http://www.sendspace.com/drag', 'name="PROGRESS_URL"': 'http://www.sendspace.com/progress',
                  'id="proBytes"': '0', 'name="MAX_FILE_SIZE"': '314572800', 'name="UPLOAD_IDENTIFIER"': issue(),
                  'name="DESTINATION_DIR"': '1', 'name="js_enabled"': '1', 'name="signature"': issue(),
                  'name="upload_files"': '', 'name="terms"': '1'}
        self.reply('<form method="post" action="http://fs1.sendspace.com/upload" enctype="multipart/form-data">%s'
                   '<input type="file" name="upload_file[]"></form>'
                   % ''.join('<input type="hidden" %s value="%s">' % item for item in values.items()))

    def site_fileswap_com(self):
        if self.url.path == '/upload':
            if ('myFile' not in self.files or self.form.get('uid') not in ISSUED or self.form.get('FOLDERID') != '0'
                    or self.form.get('uid_type') != 'guest' or not self.form.get('postback_url')):
                return self.reply('upload refused', 403)
            code = store(self.files['myFile'])
            fragment = '<li><a href="http://www.fileswap.com/dl/%s/">%s</a></li>' % (code, self.files['myFile'][0])
            return self.reply('OK:' + base64.b64encode(fragment.encode()).decode(), ctype='text/plain')
        self.reply('<script>\nvar settings = {\nupload_url: "http://upload.fileswap.com/upload",\npost_params: {\n'
                   '"FOLDERID" : 0,\n"postback_url" : "http://www.fileswap.com/postback",\n"uid" : "%s",\n'
                   '"uid_type" : "guest",\n}\n};\n</script>' % issue())

    def site_yourfilelink_com(self):
        if self.url.path == '/upload.php':
            if ('attached' not in self.files or self.form.get('action') != 'upload_process'
                    or self.form.get('agree') != 'yes' or self.form.get('terms') != 'yes'):
                return self.reply('upload refused', 403)
            return self.reply('<input type="text" name="link" size="50" value="http://www.yourfilelink.com/%s">'
                              % store(self.files['attached']))
        self.reply('<form action="upload.php" method="post" enctype="multipart/form-data"></form>')

    # account sites: a wrong pair gets an error and no session; what lies behind the login needs it

    def behind_login(self):
        if not self.signed_in():
            self.reply('sign in first', 403)
            return False
        return True

    def site_bayfiles_com(self):
        path = self.url.path
        if path.startswith('/v1/account/login/'):
            user, password = [urllib.parse.unquote(p) for p in path.split('/')[4:6]]
            cookie = self.login(user, password, self.site)
            return self.reply('{"error":"%s"}' % ('' if cookie else 'login failed'), 200 if cookie else 403,
                              cookie, 'application/json')
        if path == '/v1/file/uploadUrl' and self.behind_login():
            return self.reply('{"error":"","uploadUrl":"http:\\/\\/s1.bayfiles.com\\/upload?session=%s"}'
                              % self.query.get('session'), ctype='application/json')
        if path == '/upload' and self.behind_login():
            if self.query.get('session') not in SESSIONS or 'file' not in self.files:
                return self.reply('{"error":"upload refused"}', 403)
            code = store(self.files['file'])
            return self.reply('{"error":"","downloadUrl":"http:\\/\\/bayfiles.com\\/file\\/%s\\/%s"}'
                              % (code, self.files['file'][0]), ctype='application/json')
        if path == '/account/files' and self.behind_login():
            return self.reply('<html><body>Your files</body></html>')
        if path == '/':
            return self.reply('<html><body>bayfiles</body></html>')

    def site_filecloud_io(self):
        path = self.url.path
        if path == '/api-fetch_apikey.api' and self.tunnel:
            if not valid(self.form.get('username'), self.form.get('password')):
                return self.reply('{"status":"error","message":"no such user or wrong password"}', 403)
            return self.reply('{"status":"ok","akey":"%s"}' % issue(), ctype='application/json')
        if path == '/api-fetch_upload_url.api':
            return self.reply('{"status":"ok","upload_url":"http:\\/\\/s1.filecloud.io\\/upload.php"}')
        if path == '/upload.php':
            if self.form.get('akey') not in ISSUED or 'Filedata' not in self.files:
                return self.reply('{"status":"error","message":"upload refused"}', 403)
            return self.reply('{"status":"ok","ukey":"%s"}' % store(self.files['Filedata']), ctype='application/json')

    def site_filefactory_com(self):
        if self.tunnel and self.command == 'POST':
            return self.sign_in('email', 'password')
        if self.url.path == '/upload.php' and self.behind_login():
            if 'uploadFile' not in self.files or self.form.get('redirect') != '1':
                return self.reply('upload refused', 403)
            code = store(self.files['uploadFile'])
            return self.reply('<article class="uploadLink" data-link="http://www.filefactory.com/file/%s/%s">'
                              % (code, self.files['uploadFile'][0]))

    def site_hotfile_com(self):
        if self.url.path == '/login.php' and self.tunnel:
            return self.sign_in('user', 'pass', '<html><body><form action="http://u%d.hotfile.com/upload.cgi?tmp=%s" '
                                'method="post" enctype="multipart/form-data"></form></body></html>'
                                % (random.randint(1, 20), issue()))
        if self.url.path == '/upload.cgi' and self.behind_login():
            if self.query.get('tmp') not in ISSUED or 'uploads[]' not in self.files or self.form.get('iagree') != 'checked':
                return self.reply('upload refused', 403)
            code = store(self.files['uploads[]'])
            return self.reply('<input type="text" id="url" class="textfield" value="http://hotfile.com/dl/%s/%s.html">'
                              % (code, self.files['uploads[]'][0]))

    def site_mediafire_com(self):
        path, query = self.url.path, self.query
        if path == '/dynamic/login.php':
            return self.sign_in('login_email', 'login_pass')
        if path == '/myfiles.php' and self.behind_login():
            return self.reply('<html><script>var token = "%s";</script></html>' % secrets.token_hex(72))
        if path == '/basicapi/uploaderconfiguration.php' and self.behind_login():
            return self.reply('<response><config><user>%s</user><ukey>%s</ukey><upload_session>%s</upload_session>'
                              '<trackkey>%s</trackkey><MFULConfig>%s</MFULConfig></config></response>'
                              % (issue(), issue(), issue(), issue(), issue()), ctype='text/xml')
        if path == '/douploadtoapi' and self.behind_login():
            if (any(query.get(n) not in ISSUED for n in ('ukey', 'user', 'MFULConfig')) or 'file' not in self.files
                    or query.get('type') != 'basic'):
                return self.reply('<response><doupload><result>-1</result></doupload></response>', 403)
            key = secrets.token_hex(5)
            PENDING[key] = store(self.files['file'])
            return self.reply('<response><doupload><result>0</result><key>%s</key></doupload></response>' % key)
        if path == '/basicapi/pollupload.php' and self.behind_login():
            if query.get('key') not in PENDING or query.get('MFULConfig') not in ISSUED:
                return self.reply('<response><doupload><result>-1</result></doupload></response>', 404)
            return self.reply('<response><doupload><result>0</result><status>99</status><quickkey>%s</quickkey>'
                              '</doupload></response>' % PENDING[query['key']])
        if path == '/':
            return self.reply('<html><body>mediafire</body></html>')

    def site_rapidgator_net(self):
        if self.url.path == '/auth/login' and self.tunnel:
            return self.sign_in('LoginForm[email]', 'LoginForm[password]',
                                '<script>var form_url = "http://s1.rapidgator.net/?r=upload&X-Progress-ID=";</script>')
        route = self.query.get('r')
        if route == 'upload' and self.behind_login():
            uuid = self.query.get('X-Progress-ID', '')
            if not re.fullmatch(r'\d{32}', uuid) or 'file' not in self.files or self.query.get('folder_id') != '0':
                return self.reply('upload refused', 403)
            PENDING[uuid] = (store(self.files['file']), self.files['file'][0])
            return self.reply('{"state":"uploaded"}', ctype='application/json')
        if route == 'upload/jsonprogress' and self.behind_login():
            uuid = self.query.get('data[0][uuid]')
            if uuid not in PENDING:
                return self.reply('{"state":"unknown"}', 404)
            return self.reply('[{"uuid":"%s","state":"done","download_url":"http:\\/\\/rapidgator.net\\/file\\/%s\\/%s.html"}]'
                              % ((uuid,) + PENDING[uuid]), ctype='application/json')

    def site_slingfile_com(self):
        path = self.url.path
        if path == '/login':
            return self.sign_in('f_user', 'f_password')
        if path in ('', '/') and self.host == 'slingfile.com':
            if not self.signed_in():
                return self.reply('<html><body><form action="/login" method="post"></form></body></html>')
            return self.reply("<script>\nvar uploader = {\n    verifyURL   : 'http://s1.slingfile.com/verify/',\n"
                              "    uploadURL   : 'http://s1.slingfile.com/upload?X-Progress-ID=',\n"
                              "    ssd         : '%s',\n    encUserID   : '%s',\n};\n</script>" % (issue(), issue()))
        if path == '/upload' and self.behind_login():
            guid = self.query.get('X-Progress-ID', '')
            form = self.form
            if (not re.fullmatch(r'\d{30}', guid) or 'file' not in self.files or form.get('uFileID') != guid
                    or form.get('X-Progress-ID') != guid or form.get('ssd') not in ISSUED or form.get('uid') not in ISSUED
                    or form.get('name') != self.files['file'][0]):
                return self.reply('upload refused', 403)
            PENDING[form['ssd']] = store(self.files['file'])
            return self.reply('{"status":"ok"}')
        if path.startswith('/verify/') and self.behind_login():
            return self.reply('ok')
        match = re.fullmatch(r'/upload-completed/(\w+)\.html', path)
        if match and match.group(1) in PENDING and self.behind_login():
            return self.reply('<table><tr><td><b>URL:</b></td><td align="left"><input size="75" readonly '
                              'onclick="this.select();" value="http://www.slingfile.com/file/%s"></td></tr></table>'
                              % PENDING[match.group(1)])


def main():
    make_ca()
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Site)
    server.daemon_threads = True
    print('stand-in web on http://127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
