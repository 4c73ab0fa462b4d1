#!/usr/bin/env bash
# bash run.sh test      installs what is missing, builds, starts MariaDB, Redis and the stand-ins, runs the tests
# bash run.sh example   the same servers, then PelriTra under mono-service with example/ (Ctrl-C stops all)
# Every server is this script's own instance, in $WORK, on its own port; the script stops them when it ends.
set -euo pipefail
cd "$(dirname "$0")"
WORK=${WORK:-/tmp/pelritra}
MYSQL_PORT=3307 REDIS_PORT=6390 PLATFORM_PORT=8091 MSSQL_PORT=14330
export PATH=$PATH:/usr/sbin
PIDS=() SERVICE_LOCK=""
cleanup() {
  set +e
  [ -n "$SERVICE_LOCK" ] && kill -TERM "$(cat "$SERVICE_LOCK")" && sleep 2
  kill "${PIDS[@]}" 2>/dev/null
}
trap cleanup EXIT
trap 'exit 130' INT TERM

install() {
  local need=""
  command -v mono-service >/dev/null || need="$need mono-devel mono-4.0-service"
  command -v mariadbd >/dev/null || need="$need mariadb-server"
  command -v redis-server >/dev/null || need="$need redis-server"
  command -v python3 >/dev/null || need="$need python3"
  if [ -n "$need" ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $need
  fi
}

wait_port() {
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done
  echo "nothing answers on port $1" >&2; return 1
}

# MariaDB, Redis, the platform stand-in over $WORK/platform.json, the SQL Server stand-in over $WORK/sqlserver.sqlite
start_servers() {
  rm -rf "$WORK" && mkdir -p "$WORK/mysql"
  mariadb-install-db --user=root --datadir="$WORK/mysql" --skip-test-db >/dev/null
  mariadbd --user=root --datadir="$WORK/mysql" --socket="$WORK/mysql.sock" --port=$MYSQL_PORT \
    --bind-address=127.0.0.1 --skip-log-bin >"$WORK/mysql.log" 2>&1 & PIDS+=($!)
  redis-server --port $REDIS_PORT --bind 127.0.0.1 --save '' >"$WORK/redis.log" 2>&1 & PIDS+=($!)
  echo '{"companies": []}' >"$WORK/platform.json"
  python3 stubs/platform/platform.py "$WORK/platform.json" $PLATFORM_PORT >"$WORK/platform.log" 2>&1 & PIDS+=($!)
  python3 stubs/sqlserver/sqlserver.py "$WORK/sqlserver.sqlite" $MSSQL_PORT >"$WORK/sqlserver.log" 2>&1 & PIDS+=($!)
  for port in $MYSQL_PORT $REDIS_PORT $PLATFORM_PORT $MSSQL_PORT; do wait_port $port; done
  mariadb --socket="$WORK/mysql.sock" -e "CREATE DATABASE pelritra; CREATE USER pelritra@'127.0.0.1' IDENTIFIED BY 'pelritra';
    GRANT ALL ON pelritra.* TO pelritra@'127.0.0.1';"
  export http_proxy=http://127.0.0.1:$PLATFORM_PORT MONO_EVENTLOG_TYPE=local:$WORK/eventlog
  export MYSQL_DB="Server=127.0.0.1;Port=$MYSQL_PORT;Database=pelritra;Uid=pelritra;Pwd=pelritra;SslMode=None"
  export MSSQL_DB="Server=127.0.0.1,$MSSQL_PORT;Database=pelritra;User Id=sa;Password=stand-in"
  export REDIS_SERVER=127.0.0.1:$REDIS_PORT PLATFORM_DATA=$WORK/platform.json
}

case "${1:-}" in
  test)
    install
    dotnet build tests/PelriTra.Tests -c Release -nologo -clp:ErrorsOnly
    start_servers
    status=0
    mono "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      tests/PelriTra.Tests/bin/Release/net48/PelriTra.Tests.dll -parallel none -noshadow | tee "$WORK/tests.log" || status=$?
    grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$WORK/tests.log" | tail -1 |
      awk -F'[:,] *' '{ print $2 - $4 - $6 " passed, " $4 + $6 " failed" }'
    exit $status
    ;;
  example)
    install
    dotnet build src/PelriTra -c Release -nologo -clp:ErrorsOnly
    start_servers
    mariadb --socket="$WORK/mysql.sock" pelritra <example/schema.sql
    mkdir -p "$WORK/service"
    cp -r src/PelriTra/bin/Release/net48/. "$WORK/service/"
    sed "s#\$MYSQL_DB#$MYSQL_DB#" example/platform.json >"$WORK/platform.json"
    sed "s#\$REDIS_SERVER#$REDIS_SERVER#g" example/config.ini >"$WORK/service/config.ini"
    mono-service -d:"$WORK/service" -l:"$WORK/service.lock" PelriTra.exe
    SERVICE_LOCK=$WORK/service.lock
    echo "PelriTra runs under mono-service (lock $WORK/service.lock). Its log follows; Ctrl-C stops it and the servers."
    echo "Look at: $WORK/service/logs.txt, $WORK/eventlog, $WORK/platform.json and: mariadb --socket=$WORK/mysql.sock pelritra"
    sleep 1
    tail -n +1 -F "$WORK/service/logs.txt" & PIDS+=($!)
    wait
    ;;
  *) echo "usage: bash run.sh test|example" >&2; exit 2 ;;
esac
