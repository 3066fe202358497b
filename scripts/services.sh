#!/usr/bin/env bash
# Starts the servers the tests talk to on 127.0.0.1:
#  - an FTP server (pyftpdlib) on port 2121, user xstream / xstream, its files in /tmp/xstream-ftp;
#  - an SFTP server (OpenSSH) on port 2222, user xstream / xstream, its files in /home/xstream.
set -euo pipefail
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() { for _ in $(seq 50); do up "$1" && return 0; sleep 0.2; done; return 1; }

mkdir -p /tmp/xstream-ftp
if ! up 2121; then
  setsid nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u xstream -P xstream -d /tmp/xstream-ftp -w \
    >/tmp/xstream-ftp.log 2>&1 < /dev/null &
  wait_up 2121
fi

id xstream >/dev/null 2>&1 || useradd -m -s /bin/sh xstream
echo xstream:xstream | chpasswd
if ! up 2222; then
  mkdir -p /tmp/xstream-sshd /run/sshd
  [ -f /tmp/xstream-sshd/host_key ] || ssh-keygen -q -t ed25519 -N '' -f /tmp/xstream-sshd/host_key
  cat > /tmp/xstream-sshd/sshd_config <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey /tmp/xstream-sshd/host_key
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
PidFile /tmp/xstream-sshd/sshd.pid
Subsystem sftp internal-sftp
CONF
  /usr/sbin/sshd -f /tmp/xstream-sshd/sshd_config -E /tmp/xstream-sshd/sshd.log
  wait_up 2222
fi
echo "FTP server on 127.0.0.1:2121 (/tmp/xstream-ftp), SFTP server on 127.0.0.1:2222 (/home/xstream)"
