#!/usr/bin/env bash
# Prepares the database that stands in for the Oracle server: installs and starts MariaDB where it
# is not running, then loads the stand-in's Oracle functions and the schema into a fresh database.
# Usage: bash db/setup.sh [database name, default pcmodule]
set -euo pipefail
cd "$(dirname "$0")/.."
DB="${1:-pcmodule}"

if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
CNF=/etc/mysql/mariadb.conf.d/99-pcmodule.cnf
if [ ! -f "$CNF" ]; then
    printf '[mysqld]\nlower_case_table_names=1\n' > "$CNF"
    mariadb-admin shutdown >/dev/null 2>&1 || true
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null 2>&1 || (mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld && (mysqld_safe >/dev/null 2>&1 &))
    for i in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi

mariadb -e "CREATE USER IF NOT EXISTS 'pc'@'127.0.0.1' IDENTIFIED BY 'pc';
CREATE USER IF NOT EXISTS 'pc'@'localhost' IDENTIFIED BY 'pc';
GRANT ALL ON *.* TO 'pc'@'127.0.0.1'; GRANT ALL ON *.* TO 'pc'@'localhost';
DROP DATABASE IF EXISTS \`$DB\`; CREATE DATABASE \`$DB\` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;"
for f in stubs/Oracle.DataAccess/oracle_functions.sql db/[0-9]*.sql; do
    mariadb --init-command="SET sql_mode='ORACLE,EMPTY_STRING_IS_NULL'" "$DB" < "$f"
done
echo "database $DB ready"
