#!/usr/bin/env bash
# Starts the servers the tests talk to on 127.0.0.1: an FTP server (pyftpdlib) on port 2121, user
# xstream / xstream, its files in /tmp/xstream-ftp.
set -euo pipefail
mkdir -p /tmp/xstream-ftp
if ! (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null; then
  setsid nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u xstream -P xstream -d /tmp/xstream-ftp -w \
    >/tmp/xstream-ftp.log 2>&1 < /dev/null &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null && break; sleep 0.2; done
fi
echo "FTP server on 127.0.0.1:2121 (/tmp/xstream-ftp)"
