#!/usr/bin/env bash
# Base de datos de los catálogos del SAT: instala MariaDB (paquetes de Debian) si falta, lo arranca
# en 127.0.0.1:3306 sin systemd, crea la base `miteria` y su usuario, y carga schema.sql y seed.sql.
# Se puede correr las veces que se quiera: con el servidor ya arriba solo vuelve a cargar el SQL.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
sock=/run/mysqld/mysqld.sock

if ! command -v mariadbd >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update
    apt-get install -y --no-install-recommends mariadb-server mariadb-client
fi

if ! mariadb-admin --socket="$sock" ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    if [ ! -d /var/lib/mysql/mysql ]; then
        mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
    fi
    setsid mariadbd --user=mysql --datadir=/var/lib/mysql --bind-address=127.0.0.1 --port=3306 \
        --socket="$sock" </dev/null >>/var/log/miteria-mariadb.log 2>&1 &
    for _ in $(seq 1 60); do
        mariadb-admin --socket="$sock" ping >/dev/null 2>&1 && break
        sleep 1
    done
    mariadb-admin --socket="$sock" ping >/dev/null
fi

mariadb --socket="$sock" -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS miteria CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'miteria'@'%' IDENTIFIED BY 'miteria';
CREATE USER IF NOT EXISTS 'miteria'@'localhost' IDENTIFIED BY 'miteria';
CREATE USER IF NOT EXISTS 'miteria'@'127.0.0.1' IDENTIFIED BY 'miteria';
GRANT ALL PRIVILEGES ON miteria.* TO 'miteria'@'%';
GRANT ALL PRIVILEGES ON miteria.* TO 'miteria'@'localhost';
GRANT ALL PRIVILEGES ON miteria.* TO 'miteria'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
mariadb --socket="$sock" -u root --default-character-set=utf8mb4 miteria <"$here/schema.sql"
mariadb --socket="$sock" -u root --default-character-set=utf8mb4 miteria <"$here/seed.sql"
echo "MariaDB en 127.0.0.1:3306, base miteria cargada."
