#!/usr/bin/env python3
"""STAND-IN for the 解忧 platform's web service (EFwebService_Synchro.asmx) and its picture host.

Not the real platform: a small server for runs and tests on this machine. It answers every method
PelriTra calls, over HTTP POST, HTTP GET and SOAP 1.1, in the ASMX form the service reads, and serves
the picture files. PelriTra reaches it as a proxy (http_proxy=http://127.0.0.1:PORT).

Usage: platform.py DATA.json [PORT]   (PORT defaults to 8090; listens on 127.0.0.1)

DATA.json, read again on every request and written back after every change:
  {"companies": [{"appkey": "...", "companyid": "...", "companyname": "...",
                  "parameters": [{"transname": "...", "transvalue": "..."}],
                  "new": [rows], "download": [rows], "waitinfo": [rows], "feedback": [rows],
                  "reply": [rows], "oa": {"form": [rows]}, "pictures": [rows]}],
   "files": {"<pass>": "<base64 of the file>"}}
Rows of download, waitinfo, feedback and reply are delivered once (then marked "delivered");
new, oa and picture rows are offered until accepted (then marked "accepted").
"""
import base64
import json
import sys
import threading
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

DATA = sys.argv[1] if len(sys.argv) > 1 else 'platform.json'
LOCK = threading.Lock()
MARKS = ('delivered', 'accepted')
ONCE = {'DownLoad': 'download', 'DownLoad_WaitInfo': 'waitinfo',
        'DownLoad_MessageFeecback_Info': 'feedback', 'DownLoad_MessageReply_Info': 'reply'}


def dataset(rows):
    tables = ''.join('<Table>' + ''.join('<%s>%s</%s>' % (k, escape(str(v)), k) for k, v in row.items()
                                         if k not in MARKS) + '</Table>' for row in rows)
    return '<NewDataSet>%s</NewDataSet>' % tables if tables else '<NewDataSet />'


def rows_or_error(rows):
    return dataset(rows) if rows else 'Error: 没有可下载的数据'


def call(data, method, p):
    """Runs one method on the data; returns (payload, changed)."""
    company = next((c for c in data['companies'] if c['appkey'] == p.get('appkey', c['appkey'])
                    and c['companyid'] == p.get('companyid', c['companyid'])), None)
    if method == 'downLoad_Picture_Accept':
        pairs = set(filter(None, p['objparam'].split(',')))
        for c in data['companies']:
            for row in c.get('pictures', []):
                if '%s@%s' % (row['info_num'], row['subid']) in pairs:
                    row['accepted'] = True
        return 'OK', True
    if company is None:
        return 'Error: 企业不存在或APPKEY无效', False
    if method == 'Get_Company_Info':
        return dataset([{'companyid': company['companyid'], 'companyname': company['companyname']}]), False
    if method == 'Get_SystemTrans_Valid':
        return dataset([{'transname': r['transname'], 'transvalue': r['transvalue']}
                        for r in company.get('parameters', []) if r.get('isvalid', '1') == '1']), False
    if method == 'Add_SystemTrans':
        params = company.setdefault('parameters', [])
        if any(r['transname'] == p['transname'] for r in params):
            return 'Error: 参数已存在', False
        params.append({k: p.get(k, '') for k in ('transname', 'transvalue', 'memo', 'isvalid', 'transtype')})
        return 'OK', True
    if method in ONCE:
        rows = [r for r in company.get(ONCE[method], []) if not r.get('delivered')]
        for row in rows:
            row['delivered'] = True
        return rows_or_error(rows), bool(rows)
    if method in ('DownLoad_New', 'downLoad_Picture_Base64'):
        return rows_or_error([r for r in company.get('new' if method == 'DownLoad_New' else 'pictures', [])
                              if not r.get('accepted')]), False
    if method == 'Get_OA_Templet_NoDown_Query':
        columns = list(filter(None, p['columnnames'].split(',')))
        return rows_or_error([{k: r.get(k, '') for k in columns} for r in company.get('oa', {}).get(p['tablename'], [])
                              if not r.get('accepted')]), False
    if method in ('Set_DownLoad_New_Accept', 'Set_OA_Templet_Down_Accept'):
        ids = set(filter(None, p['ids'].replace('，', ',').split(',')))
        rows = company.get('new', []) if method == 'Set_DownLoad_New_Accept' else company.get('oa', {}).get(p['tablename'], [])
        for row in rows:
            if str(row.get('id')) in ids:
                row['accepted'] = True
        return 'OK', True
    return 'Error: 未知的方法 ' + method, False


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self, code, body, ctype='text/xml; charset=utf-8'):
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def run(self, method, params, soap):
        with LOCK:
            with open(DATA, encoding='utf-8') as f:
                data = json.load(f)
            payload, changed = call(data, method, params)
            if changed:
                with open(DATA, 'w', encoding='utf-8') as f:
                    json.dump(data, f, ensure_ascii=False, indent=1)
        result = escape('["%s"]' % payload)
        if soap:
            xml = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
                   '<soap:Body><%sResponse xmlns="http://tempuri.org/"><%sResult>%s</%sResult></%sResponse></soap:Body></soap:Envelope>'
                   % (method, method, result, method, method))
        else:
            xml = '<?xml version="1.0" encoding="utf-8"?>\n<string xmlns="http://tempuri.org/">%s</string>' % result
        self.answer(200, xml.encode('utf-8'))

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if '.asmx/' in url.path:
            query = urllib.parse.parse_qs(url.query, keep_blank_values=True)
            return self.run(url.path.rsplit('/', 1)[1], {k: v[0] for k, v in query.items()}, False)
        with LOCK:
            with open(DATA, encoding='utf-8') as f:
                files = {k.lower(): v for k, v in json.load(f).get('files', {}).items()}
        name = urllib.parse.unquote(url.path).lstrip('/').lower()
        if name in files:
            return self.answer(200, base64.b64decode(files[name]), 'application/octet-stream')
        self.answer(404, b'not found', 'text/plain')

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if self.headers.get('SOAPAction'):
            call_element = ET.fromstring(body).find('{http://schemas.xmlsoap.org/soap/envelope/}Body')[0]
            params = {child.tag.split('}')[-1]: child.text or '' for child in call_element}
            return self.run(call_element.tag.split('}')[-1], params, True)
        form = urllib.parse.parse_qs(body.decode('utf-8'), keep_blank_values=True)
        self.run(url.path.rsplit('/', 1)[1], {k: v[0] for k, v in form.items()}, False)


if __name__ == '__main__':
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8090
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
