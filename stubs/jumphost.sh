#!/usr/bin/env bash
# 不是替身：在本机 127.0.0.1 上起一台真的 SSH 跳板机，给 MES 的“SSH跳板”模式用。
# Debian 的 OpenSSH 服务器（自己的端口、主机密钥和配置），登录后的 powershell 是 NuGet 的
# dotnet 工具 PowerShell 7.6.10。免密模式用当前用户的密钥（没有就生成）；密码模式用用户
# mesjump / 密码 mesjump-pass。需要 root、openssh-server、openssh-client、dotnet。
#   bash stubs/jumphost.sh start    端口 JUMP_PORT（默认 2222）
#   bash stubs/jumphost.sh stop
set -e
PORT=${JUMP_PORT:-2222}
DIR=/tmp/dornevel-jumphost-$PORT
PW_USER=mesjump
PW_PASS=mesjump-pass

if [ "$1" = stop ]; then
  [ -f "$DIR/sshd.pid" ] && kill "$(cat "$DIR/sshd.pid")" || true
  exit 0
fi
[ "$1" = start ] || { echo "用法: $0 start|stop" >&2; exit 2; }

mkdir -p "$DIR" /run/sshd
if ! command -v powershell >/dev/null; then
  [ -x /opt/pwsh/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path /opt/pwsh
  ln -sf /opt/pwsh/pwsh /usr/local/bin/powershell
fi
[ -f "$DIR/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_key"

# 免密：当前用户的密钥；跳板机换了主机密钥时忘掉旧的，好让 accept-new 记下新的
mkdir -p ~/.ssh && chmod 700 ~/.ssh
[ -f ~/.ssh/id_ed25519 ] || ssh-keygen -q -t ed25519 -N '' -f ~/.ssh/id_ed25519
grep -qF "$(cat ~/.ssh/id_ed25519.pub)" ~/.ssh/authorized_keys 2>/dev/null || cat ~/.ssh/id_ed25519.pub >> ~/.ssh/authorized_keys
chmod 600 ~/.ssh/authorized_keys
ssh-keygen -q -R "[127.0.0.1]:$PORT" >/dev/null 2>&1 || true

# 密码：给 SSH.NET 的用户
id "$PW_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$PW_USER"
echo "$PW_USER:$PW_PASS" | chpasswd

cat > "$DIR/sshd_config" <<CONF
Port $PORT
ListenAddress 127.0.0.1
HostKey $DIR/host_key
PidFile $DIR/sshd.pid
PubkeyAuthentication yes
PasswordAuthentication yes
KbdInteractiveAuthentication no
PermitRootLogin prohibit-password
UsePAM yes
CONF
[ -f "$DIR/sshd.pid" ] && kill "$(cat "$DIR/sshd.pid")" 2>/dev/null && sleep 0.5 || true
/usr/sbin/sshd -f "$DIR/sshd_config"
echo "跳板机已启动 127.0.0.1:$PORT（免密 $(whoami)@127.0.0.1:$PORT，密码 $PW_USER@127.0.0.1:$PORT / $PW_PASS）"
