#!/usr/bin/env bash
# Builds and tests the library, or runs the example, with the servers they need:
#   bash run.sh test      build the solution, start MariaDB and the SQL Server stand-in, run dotnet test
#   bash run.sh example   the same servers, then the example program under mono
# It installs mono-devel and mariadb-server from Debian where missing and stops what it started by PID.
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:/usr/sbin:/sbin"
mode="${1:-test}"

MYSQL_PORT="${MYSQL_PORT:-13306}"
SQLSERVER_PORT="${SQLSERVER_PORT:-1433}"
work="$(mktemp -d /tmp/zdb.XXXXXX)"
pids=()
cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    for pid in "${pids[@]}"; do wait "$pid" 2>/dev/null || true; done
    rm -rf "$work"
}
trap cleanup EXIT

missing=()
command -v mono >/dev/null || missing+=(mono-devel)
command -v mariadbd >/dev/null || missing+=(mariadb-server)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

dotnet build ZALLEVIO.Database.sln -nologo -v q

# MariaDB on 127.0.0.1 with its own data folder, a test database and a user with a password.
mariadb-install-db --no-defaults --user=root --datadir="$work/mysql" --auth-root-authentication-method=normal >"$work/mysql-install.log"
mariadbd --no-defaults --user=root --datadir="$work/mysql" --socket="$work/mysql.sock" --port="$MYSQL_PORT" \
    --bind-address=127.0.0.1 --character-set-server=utf8mb4 --skip-log-error >"$work/mysql.log" 2>&1 &
pids+=($!)
for _ in $(seq 60); do mariadb-admin --socket="$work/mysql.sock" ping >/dev/null 2>&1 && break; sleep 0.5; done
mariadb --socket="$work/mysql.sock" -uroot <<SQL
create database zdbtest;
create user 'zdb'@'127.0.0.1' identified by 'zdb_pw';
grant all on zdbtest.* to 'zdb'@'127.0.0.1';
SQL
export ZDB_MYSQL="Host=127.0.0.1;Port=$MYSQL_PORT;Database=zdbtest;Username=zdb;Password=zdb_pw;SslMode=None;"

# The SQL Server stand-in (stubs/SqlServer) on 127.0.0.1, its SQLite files in a data folder of this run.
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port "$SQLSERVER_PORT" --data "$work/sqlserver" >"$work/sqlserver.log" 2>&1 &
pids+=($!)
for _ in $(seq 60); do (exec 3<>"/dev/tcp/127.0.0.1/$SQLSERVER_PORT") 2>/dev/null && break; sleep 0.5; done
export ZDB_SQLSERVER="127.0.0.1,$SQLSERVER_PORT"

export MONO_IOMAP=all LANG="${LANG:-C.UTF-8}"
case "$mode" in
    test) dotnet test ZALLEVIO.Database.sln --no-build -nologo ;;
    example) mono example/bin/Debug/net48/Example.exe "${@:2}" ;;
    *) echo "usage: bash run.sh [test|example]" >&2; exit 2 ;;
esac
