#!/usr/bin/env bash
# Starts the ServerInfo console: a fresh database with db/ loaded (db/setup.sh), the registry
# values the console reads, the agent stand-in (stubs/Agent, built here when it is there),
# fastcgi-mono-server4 and nginx on 127.0.0.1. Prints the URL to open. `start.sh stop` stops what it started.
# Settings (environment): those of db/env.sh, CYVIVIA_WEB_PORT (8080), CYVIVIA_AGENT_PORT (8091),
# CYVIVIA_FASTCGI_PORT (CYVIVIA_WEB_PORT + 1000), CYVIVIA_DEBUG (0; 1 or 2 shows the console's
# debug messages).
set -euo pipefail
cd "$(dirname "$0")"
source db/env.sh
export CYVIVIA_WEB_PORT="${CYVIVIA_WEB_PORT:-8080}"
export CYVIVIA_AGENT_PORT="${CYVIVIA_AGENT_PORT:-8091}"
export CYVIVIA_FASTCGI_PORT="${CYVIVIA_FASTCGI_PORT:-$((CYVIVIA_WEB_PORT + 1000))}"
SITE="$ROOT/001_CyviViaServerInfoUI"
WEB="$CYVIVIA_RUN/web"

stop() {
  for p in nginx fastcgi agent; do
    f="$WEB/$p.pid"
    [ -f "$f" ] || continue
    pid="$(cat "$f")"
    kill "$pid" 2>/dev/null && for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$f"
  done
}

if [ "${1:-}" = "stop" ]; then
  stop
  exit 0
fi
stop

[ -f "$SITE/bin/CyviVia.ServerInfo.UI.dll" ] || dotnet build "$SITE/CyviVia.ServerInfo.UI.csproj" -nologo -v:q
[ ! -f stubs/Agent/Agent.csproj ] || dotnet build stubs/Agent/Agent.csproj -nologo -v:q >/dev/null
db/setup.sh

# Registry values the console reads beside the two db/setup.sh writes.
reg_set "
var lm = Microsoft.Win32.Registry.LocalMachine;
using (var k = lm.CreateSubKey(@\"SOFTWARE\\CyviVia\\ServerManager\")) k.SetValue(\"CoreServer\", \"127.0.0.1\");
using (var k = lm.CreateSubKey(@\"SOFTWARE\\CyviVia\\ServerManager\\Setup\")) k.SetValue(\"LdmainPath\", \"$CYVIVIA_RUN/ldmain/\");
using (var k = lm.CreateSubKey(@\"SOFTWARE\\CyviVia\\ServerManager\\Setup\\Version\")) k.SetValue(\"DEBUG\", ${CYVIVIA_DEBUG:-0});
using (var k = lm.CreateSubKey(@\"SOFTWARE\\CyviVia\\ManagementSuite\\Setup\\Version\")) k.SetValue(\"ProductVersion\", \"$(git describe --always 2>/dev/null || echo 0)\");
"

mkdir -p "$WEB/tmp"
if [ -f stubs/Agent/bin/Agent.exe ]; then
  nohup mono stubs/Agent/bin/Agent.exe > "$WEB/agent.log" 2>&1 &
  echo $! > "$WEB/agent.pid"
fi
nohup fastcgi-mono-server4 /applications=/:"$SITE/" /socket=tcp:127.0.0.1:$CYVIVIA_FASTCGI_PORT \
  /logfile="$WEB/fastcgi.log" > "$WEB/fastcgi.out" 2>&1 &
echo $! > "$WEB/fastcgi.pid"
sed -e "s|@RUN@|$WEB|g" -e "s|@SITE@|$SITE|g" -e "s|@PORT@|$CYVIVIA_WEB_PORT|g" -e "s|@FASTCGI@|$CYVIVIA_FASTCGI_PORT|g" host/nginx.conf > "$WEB/nginx.conf"
nginx -c "$WEB/nginx.conf" -p "$WEB" -g "daemon off;" > "$WEB/nginx.out" 2>&1 &
echo $! > "$WEB/nginx.pid"

# The console answers once a page comes back with 200.
answers() {
  (exec 3<>"/dev/tcp/127.0.0.1/$CYVIVIA_WEB_PORT" &&
    printf 'GET /serverHealth.aspx HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n' >&3 && head -1 <&3 | grep -q ' 200') 2>/dev/null
}
URL="http://127.0.0.1:$CYVIVIA_WEB_PORT"
up=0
for _ in $(seq 120); do
  answers && { up=1; break; }
  sleep 0.5
done
[ "$up" = 1 ] || { echo "the console did not start (see $WEB/)" >&2; exit 1; }
echo "Console: $URL/serverInfo_frm.aspx?cidn=<device>&m=<name> (README: Start the console)"
