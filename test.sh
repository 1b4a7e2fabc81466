#!/usr/bin/env bash
# Installs what the tests need on this machine (Debian), starts MariaDB with a database and user
# for the tests, builds the library and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v mariadbd >/dev/null || need+=(mariadb-server)
command -v gcc >/dev/null || need+=(gcc)
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || need+=(python3-aiosmtpd)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS tools_test;
CREATE USER IF NOT EXISTS 'tools'@'localhost' IDENTIFIED BY 'tools';
GRANT ALL ON tools_test.* TO 'tools'@'localhost';
SQL

# The stand-in modem's ioctl shim (stubs/ptyshim.c) must be preloaded in the test process.
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
LD_PRELOAD="$PWD/stubs/bin/ptyshim.so" timeout 1500 dotnet test tests/tools.Tests.csproj
