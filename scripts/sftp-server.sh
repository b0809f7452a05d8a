#!/usr/bin/env bash
# Starts or stops Debian's OpenSSH sshd on 127.0.0.1, serving this machine's file system by SFTP
# to a key login as the current user.
#   sftp-server.sh start DIR [PORT]   keys, config and pid file go into DIR; prints port, user, key
#   sftp-server.sh stop DIR
set -eu
cmd=${1:?start or stop}; dir=$(mkdir -p "${2:?folder}" && cd "$2" && pwd)

if [ "$cmd" = stop ]; then
    [ -f "$dir/sshd.pid" ] && kill "$(cat "$dir/sshd.pid")" 2>/dev/null || true
    rm -f "$dir/sshd.pid"
    exit 0
fi

port=${3:-}
if [ -z "$port" ]; then
    for port in $(seq 2222 2399); do
        (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null || break
    done
fi

[ -f "$dir/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"
[ -f "$dir/client_key" ] || ssh-keygen -q -m PEM -t rsa -b 2048 -N '' -f "$dir/client_key"
cp "$dir/client_key.pub" "$dir/authorized_keys"
cat > "$dir/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $port
HostKey $dir/host_key
PidFile $dir/sshd.pid
AuthorizedKeysFile $dir/authorized_keys
AllowUsers $(id -un)
Subsystem sftp internal-sftp
UsePAM no
StrictModes no
CONFIG
mkdir -p /run/sshd
"$(command -v sshd || echo /usr/sbin/sshd)" -f "$dir/sshd_config"
for i in $(seq 50); do [ -f "$dir/sshd.pid" ] && break; sleep 0.1; done
echo "Server=127.0.0.1 Port=$port Username=$(id -un) KeyFile=$dir/client_key"
