import sys,re,urllib.request,urllib.parse,http.cookiejar
cj=http.cookiejar.CookieJar(); op=urllib.request.build_opener(urllib.request.HTTPCookieProcessor(cj))
u='http://127.0.0.1:8180/serverProcesses.aspx?cidn=1&m=web1'
h=op.open(u).read().decode(); pid=sys.argv[1]
print('before', ('>%s<'%pid) in h)
tok=re.search(r'name="CSRFToken" id="CSRFToken" value="([^"]+)"',h).group(1)
h=op.open(u,urllib.parse.urlencode({'op':'kill','pName':'sleep','pID':pid,'CSRFToken':tok}).encode()).read().decode()
print('after', ('>%s<'%pid) in h, 'errorMsg' in h)
