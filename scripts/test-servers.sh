#!/usr/bin/env bash
# Loopback test servers: vsftpd three times (FTP, explicit FTPS, implicit FTPS) and an own sshd (SFTP),
# all on 127.0.0.1 with one local user. Usage: scripts/test-servers.sh start|stop
# start installs what is missing (Debian packages), starts the servers and writes the state JSON at
# $RALTELIO_TEST_STATE; a second start while they run only counts one more user. stop counts one user
# down and kills the servers when none is left. Needs root (apt-get, useradd, sshd).
set -eu
state="${RALTELIO_TEST_STATE:-/tmp/raltelio-test-servers/state.json}"
dir="$(dirname "$state")"; user=raltelio; password=raltelio-test-password
mkdir -p "$dir"; exec 9>"$dir/lock"; flock 9

alive() { [ -s "$dir/pids" ] && while read -r p; do kill -0 "$p" 2>/dev/null || return 1; done <"$dir/pids"; }
kill_all() {
  [ -f "$dir/pids" ] && while read -r p; do kill -- "-$p" 2>/dev/null || kill "$p" 2>/dev/null || true; done <"$dir/pids"
  rm -f "$dir/pids" "$dir/users" "$state"
}
free() { for p in "$@"; do (exec 3<>"/dev/tcp/127.0.0.1/$p") 2>/dev/null && return 1; done; return 0; }
wait_port() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.1; done
  echo "test-servers: nothing listens on port $1 (logs in $dir)" >&2; return 1; }

case "${1:-}" in
stop)
  users=$(( $(cat "$dir/users" 2>/dev/null || echo 1) - 1 ))
  if [ "$users" -gt 0 ]; then echo "$users" >"$dir/users"; else kill_all; fi
  exit 0 ;;
start) ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac

if alive && [ -f "$state" ]; then echo $(( $(cat "$dir/users" 2>/dev/null || echo 0) + 1 )) >"$dir/users"; exit 0; fi
kill_all

missing=()
[ -x /usr/sbin/vsftpd ] || missing+=(vsftpd)
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
command -v openssl >/dev/null || missing+=(openssl)
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq && apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi

id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
home="$(getent passwd "$user" | cut -d: -f6)"; mkdir -p "$home"; chown "$user:" "$home"

mkdir -p "$dir/empty" /run/sshd; chmod 755 "$dir/empty"
[ -f "$dir/ftps.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
  -keyout "$dir/ftps.key" -out "$dir/ftps.pem" 2>/dev/null
[ -f "$dir/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$dir/ssh_host_ed25519_key"
chmod 600 "$dir/ftps.key" "$dir/ssh_host_ed25519_key"

for _ in $(seq 20); do
  base=$(( 20000 + RANDOM % 400 * 100 ))
  free $((base + 21)) $((base + 22)) $((base + 23)) $((base + 24)) $(seq $((base + 30)) $((base + 89))) && break
done

vsftpd_conf() { # name port passive-first extra-lines
  cat >"$dir/$1.conf" <<EOF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$2
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
force_dot_files=YES
utf8_filesystem=YES
ascii_upload_enable=YES
ascii_download_enable=YES
pam_service_name=vsftpd
secure_chroot_dir=$dir/empty
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$3
pasv_max_port=$(($3 + 19))
xferlog_enable=NO
vsftpd_log_file=$dir/$1.log
$4
EOF
}
tls="ssl_enable=YES
rsa_cert_file=$dir/ftps.pem
rsa_private_key_file=$dir/ftps.key
force_local_logins_ssl=YES
force_local_data_ssl=YES
ssl_tlsv1=YES
ssl_sslv2=NO
ssl_sslv3=NO
require_ssl_reuse=NO
ssl_request_cert=NO
ssl_ciphers=HIGH"
vsftpd_conf ftp $((base + 21)) $((base + 30)) ""
vsftpd_conf ftps-explicit $((base + 22)) $((base + 50)) "$tls"
vsftpd_conf ftps-implicit $((base + 23)) $((base + 70)) "$tls
implicit_ssl=YES"
cat >"$dir/sshd_config" <<EOF
Port $((base + 24))
ListenAddress 127.0.0.1
HostKey $dir/ssh_host_ed25519_key
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
UsePAM no
PermitRootLogin no
AllowUsers $user
StrictModes no
Subsystem sftp internal-sftp
EOF

: >"$dir/pids"
for name in ftp ftps-explicit ftps-implicit; do
  setsid /usr/sbin/vsftpd "$dir/$name.conf" </dev/null >>"$dir/$name.log" 2>&1 9>&- & echo $! >>"$dir/pids"
done
setsid /usr/sbin/sshd -D -e -f "$dir/sshd_config" </dev/null >>"$dir/sshd.log" 2>&1 9>&- & echo $! >>"$dir/pids"
for p in 21 22 23 24; do wait_port $((base + p)) || { kill_all; exit 1; }; done

tls_sha=$(openssl x509 -in "$dir/ftps.pem" -outform DER | sha256sum | cut -d' ' -f1)
ssh_sha=$(ssh-keygen -l -E sha256 -f "$dir/ssh_host_ed25519_key.pub" | cut -d' ' -f2)
cat >"$state.tmp" <<EOF
{"host":"127.0.0.1","username":"$user","password":"$password","ftpPort":$((base + 21)),"ftpsExplicitPort":$((base + 22)),"ftpsImplicitPort":$((base + 23)),"sftpPort":$((base + 24)),"ftpsCertificateSha256":"$tls_sha","sftpHostKeySha256":"$ssh_sha"}
EOF
mv "$state.tmp" "$state"; echo 1 >"$dir/users"
echo "test servers on 127.0.0.1: state in $state"
