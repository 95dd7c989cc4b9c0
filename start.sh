#!/usr/bin/env bash
# Starts all that the service needs (PostgreSQL, the stand-ins from stubs/, an SMTP server) and serves
# wsCaixa with fastcgi-mono-server4 behind nginx on http://127.0.0.1:8080/wsAcessoBrisania.asmx.
# Whatever an earlier run of this script started is stopped first, so the databases start fresh.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=${WSCAIXA_RUN:-/tmp/wscaixa}
export MONO_IOMAP=all

for pid in "$RUN"/*.pid; do
  [ -f "$pid" ] && { kill -- -"$(cat "$pid")" 2>/dev/null || true; rm -f "$pid"; }
done
[ -f "$RUN/nginx.run.pid" ] && { kill "$(cat "$RUN/nginx.run.pid")" 2>/dev/null || true; sleep 1; }
rm -rf "$RUN"; mkdir -p "$RUN"

# start NAME COMMAND...: runs the command in the background, its output in $RUN/NAME.log
start() { local name=$1; shift; setsid "$@" >"$RUN/$name.log" 2>&1 & echo $! >"$RUN/$name.pid"; }
# wait_port PORT NAME: waits until something listens on 127.0.0.1:PORT
wait_port() {
  for _ in $(seq 1 120); do (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null && return 0; sleep 0.5; done
  echo "$2 did not start; see $RUN/$2.log" >&2; cat "$RUN/$2.log" >&2 || true; exit 1
}

dotnet build -nologo -v q "$ROOT/wsCaixa.slnx" >"$RUN/build.log" || { cat "$RUN/build.log"; exit 1; }

bash "$ROOT/stubs/SqlServer/start-postgres.sh"
SQL="$ROOT/src/App_Data/Sql" DATA="$ROOT/stubs/SqlServer/data"
start sqlserver dotnet "$ROOT/stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll" --port 14330 \
  --pg "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres" \
  --load "PAINEL_ELNELOR=$SQL/PAINEL_ELNELOR.sql,$DATA/PAINEL_ELNELOR.sql" \
  --load "EMPRESA_DEMO=$SQL/Empresa.sql,$DATA/EMPRESA_DEMO.sql" \
  --load "EMPRESA_TIM=$SQL/Empresa.sql,$DATA/EMPRESA_TIM.sql"
start elnelorportal dotnet "$ROOT/stubs/ElnelorPortal/bin/Debug/net10.0/ElnelorPortal.dll" \
  --urls http://127.0.0.1:9090 --users "$ROOT/stubs/ElnelorPortal/usuarios.json"
start timsmartid dotnet "$ROOT/stubs/TimSmartId/bin/Debug/net10.0/TimSmartId.dll" \
  --urls http://127.0.0.1:9091 --data "$ROOT/stubs/TimSmartId/smartid.json"
start smtp /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/mail"
start fastcgi fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:9000

cat >"$RUN/nginx.conf" <<NGINX
pid $RUN/nginx.run.pid;
error_log $RUN/nginx.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src;
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
NGINX
nginx -c "$RUN/nginx.conf"

for p in "14330 sqlserver" "9090 elnelorportal" "9091 timsmartid" "2525 smtp" "9000 fastcgi" "8080 nginx"; do wait_port $p; done
# The first request makes Mono compile the application; answer it before saying the service is up.
curl -sf -o /dev/null --max-time 120 "http://127.0.0.1:8080/wsAcessoBrisania.asmx?WSDL" || { echo "the service did not answer" >&2; cat "$RUN/fastcgi.log" >&2; exit 1; }
echo "wsCaixa serves http://127.0.0.1:8080/wsAcessoBrisania.asmx"
