#!/usr/bin/env bash
# Builds the program and starts it with the stand-ins under stubs/:
#   the site on http://127.0.0.1:8086/ (nginx-light -> fastcgi-mono-server4 on 127.0.0.1:9000),
#   the Jira stand-in on http://127.0.0.1:8090/, the TFS stand-in on http://127.0.0.1:8091/tfs/,
#   an SMTP server on 127.0.0.1:2525 that writes what it receives into run/mail/new (when python3-aiosmtpd is installed).
# Stop everything with: ./start.sh stop
set -eo pipefail
cd "$(dirname "$0")"
root=$(pwd)
run="$root/run"
mkdir -p "$run"
stop() {
    for f in "$run"/*.pid; do [ -f "$f" ] && { kill "$(cat "$f")" 2>/dev/null || true; }; rm -f "$f"; done
    true
}
if [ "$1" = stop ]; then stop; exit 0; fi
stop
dotnet build src/synchronizer.csproj -nologo -v q -clp:ErrorsOnly
for stub in JiraServer TfsServer; do
    if [ -f "stubs/$stub/$stub.csproj" ]; then dotnet build "stubs/$stub/$stub.csproj" -nologo -v q -clp:ErrorsOnly; fi
done
start_bg() { # name, command...
    local name=$1; shift
    nohup "$@" > "$run/$name.log" 2>&1 &
    echo $! > "$run/$name.pid"
}
[ -f stubs/JiraServer/JiraServer.csproj ] && start_bg jira dotnet run --no-build --project stubs/JiraServer -- --port 8090 --data "$root/stubs/JiraServer/seed.json"
[ -f stubs/TfsServer/TfsServer.csproj ] && start_bg tfs dotnet run --no-build --project stubs/TfsServer -- --port 8091 --data "$root/stubs/TfsServer/tfs-data.json"
if /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then # Debian's python3-aiosmtpd: an SMTP server for tries
    mkdir -p "$run/mail/cur" "$run/mail/new" "$run/mail/tmp"
    start_bg smtp /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail"
fi
sed -e "s#RUNDIR#$run#g" -e "s#SITEROOT#$root/src#g" stubs/nginx-fastcgi.conf > "$run/nginx.conf"
[ "$(id -u)" = 0 ] && sed -i "1i user root;" "$run/nginx.conf"
MONO_IOMAP=all start_bg fastcgi fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000
start_bg nginx nginx -c "$run/nginx.conf"
for i in $(seq 1 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8086/Account/LogOn || true)
    [ "$code" = 200 ] && break
    sleep 1
done
echo "Browse http://127.0.0.1:8086/ (log on as WORKGROUP\\admin, password admin-pass); logs in run/ and src/App_Data/log/"
