#!/usr/bin/env bash
# Installs (apt-get), configures and starts the loopback test servers the tests use, or stops them.
#   bash tests/servers.sh [start|stop]
# vsftpd: plain FTP and explicit FTPS on 127.0.0.1:$FTP_PORT, implicit FTPS on $FTPS_IMPLICIT_PORT;
# OpenSSH sshd: SFTP and SCP on $SSH_PORT. One throwaway local account serves both.
# For the HTTP and proxy jobs: nginx serving $RUN/www (listings, PUT and DELETE) on $HTTP_PORT,
# tinyproxy (HTTP CONNECT proxy) on $HTTP_PROXY_PORT, and a SOCKS5 proxy on $SOCKS_PORT
# (OpenSSH's dynamic forwarding through the sshd above). Everything made
# at start (certificate, host and client keys, known_hosts, configs, logs) goes to tests/servers/run.
# The settings are those of tests/FtpShell.Tests/TestServers.cs, with the same overrides.
set -euo pipefail
HOST=${FTPSHELL_TEST_HOST:-127.0.0.1}
FTP_PORT=${FTPSHELL_TEST_FTP_PORT:-2121}
FTPS_IMPLICIT_PORT=${FTPSHELL_TEST_FTPS_IMPLICIT_PORT:-2990}
SSH_PORT=${FTPSHELL_TEST_SSH_PORT:-2222}
HTTP_PORT=${FTPSHELL_TEST_HTTP_PORT:-8080}
HTTP_PROXY_PORT=${FTPSHELL_TEST_HTTP_PROXY_PORT:-8888}
SOCKS_PORT=${FTPSHELL_TEST_SOCKS_PORT:-1080}
USER_NAME=${FTPSHELL_TEST_USER:-ftpshelltest}
PASSWORD=${FTPSHELL_TEST_PASSWORD:-Shell-test-pw1}
KEY_PASSPHRASE=key-päss-1
RUN=${FTPSHELL_TEST_RUN_DIR:-$(cd "$(dirname "$0")" && pwd)/servers/run}

stop() {
	if [ -d "$RUN" ]; then
		for pidfile in "$RUN"/*.pid; do
			[ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
		done
	fi
	# servers that an earlier start from another checkout left on the ports
	pkill -f "(vsftpd|sshd -f|nginx -c|tinyproxy -c) [^ ]*/servers/run/" 2>/dev/null || true
	pkill -f "ssh -f -N -D $HOST:$SOCKS_PORT" 2>/dev/null || true
	sleep 0.5
}

install() {
	if ! command -v vsftpd >/dev/null || ! [ -x /usr/sbin/sshd ] || ! command -v puttygen >/dev/null \
		|| ! [ -x /usr/sbin/nginx ] || ! command -v tinyproxy >/dev/null; then
		# keep the packages' own services from starting on their default ports
		local policy=/usr/sbin/policy-rc.d made=""
		if [ ! -e $policy ]; then printf '#!/bin/sh\nexit 101\n' > $policy; chmod +x $policy; made=1; fi
		apt-get update -qq
		DEBIAN_FRONTEND=noninteractive apt-get install -y -qq vsftpd openssh-server openssh-client putty-tools openssl nginx tinyproxy >/dev/null
		if [ -n "$made" ]; then rm -f $policy; fi
	fi
}

account() {
	id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USER_NAME"
	echo "$USER_NAME:$PASSWORD" | chpasswd
	local home
	home=$(getent passwd "$USER_NAME" | cut -d: -f6)
	mkdir -p "$home/.ssh"
	cp "$RUN/authorized_keys" "$home/.ssh/authorized_keys"
	chown -R "$USER_NAME:" "$home"
	chmod 700 "$home/.ssh"; chmod 600 "$home/.ssh/authorized_keys"
}

keys() {
	openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=$HOST" \
		-addext "subjectAltName=IP:$HOST" -keyout "$RUN/vsftpd.pem" -out "$RUN/vsftpd.pem" 2>/dev/null
	for t in rsa ecdsa ed25519 dsa; do ssh-keygen -q -t $t -N "" -f "$RUN/ssh_host_${t}_key"; done
	ssh-keygen -q -t rsa -b 2048 -m PEM -N "" -C test -f "$RUN/id_rsa"
	ssh-keygen -q -t ed25519 -N "" -C test -f "$RUN/id_ed25519"
	puttygen "$RUN/id_rsa" -O private -o "$RUN/id_rsa.ppk" --ppk-param version=2
	puttygen "$RUN/id_rsa" -O private -o "$RUN/id_rsa3.ppk" --ppk-param version=3
	echo "$KEY_PASSPHRASE" > "$RUN/passphrase"
	puttygen "$RUN/id_rsa" -O private -o "$RUN/id_rsa_pass.ppk" --ppk-param version=3 --new-passphrase "$RUN/passphrase"
	cat "$RUN/id_rsa.pub" "$RUN/id_ed25519.pub" > "$RUN/authorized_keys"
	: > "$RUN/known_hosts"
	for t in rsa ecdsa ed25519 dsa; do
		echo "[$HOST]:$SSH_PORT $(cut -d' ' -f1,2 "$RUN/ssh_host_${t}_key.pub")" >> "$RUN/known_hosts"
	done
}

vsftpd_conf() { # port implicit
	cat <<CONF
listen=YES
listen_ipv6=NO
listen_address=$HOST
listen_port=$1
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pam_service_name=vsftpd
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
secure_chroot_dir=/var/run/vsftpd/empty
connect_from_port_20=NO
pasv_enable=YES
pasv_address=$HOST
pasv_min_port=$(( $1 * 10 + 0 ))
pasv_max_port=$(( $1 * 10 + 99 ))
xferlog_enable=YES
vsftpd_log_file=$RUN/vsftpd-$1.log
ssl_enable=YES
implicit_ssl=$2
rsa_cert_file=$RUN/vsftpd.pem
rsa_private_key_file=$RUN/vsftpd.pem
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_request_cert=NO
ssl_tlsv1=YES
ssl_ciphers=HIGH
CONF
}

sshd_conf() {
	cat <<CONF
ListenAddress $HOST
Port $SSH_PORT
HostKey $RUN/ssh_host_rsa_key
HostKey $RUN/ssh_host_ecdsa_key
HostKey $RUN/ssh_host_ed25519_key
HostKey $RUN/ssh_host_dsa_key
# beside OpenSSH's defaults, the older algorithms the client offers
HostKeyAlgorithms +ssh-dss
Ciphers +aes128-cbc,aes192-cbc,aes256-cbc,3des-cbc
MACs +hmac-md5,hmac-md5-96,hmac-sha1-96
KexAlgorithms +diffie-hellman-group14-sha1,diffie-hellman-group-exchange-sha1,diffie-hellman-group1-sha1
PidFile $RUN/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
UsePAM yes
StrictModes no
AllowUsers $USER_NAME
Subsystem sftp internal-sftp
CONF
}

nginx_conf() {
	cat <<CONF
daemon on;
user root;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
	access_log off;
	client_body_temp_path $RUN/nginx-body;
	server {
		listen $HOST:$HTTP_PORT;
		root $RUN/www;
		autoindex on;
		dav_methods PUT DELETE;
	}
}
CONF
}

tinyproxy_conf() {
	cat <<CONF
User root
Group root
Listen $HOST
Port $HTTP_PROXY_PORT
Timeout 600
Allow $HOST
MaxClients 20
PidFile "$RUN/tinyproxy.pid"
LogFile "$RUN/tinyproxy.log"
CONF
}

wait_port() {
	for _ in $(seq 1 50); do
		(exec 3<>"/dev/tcp/$HOST/$1") 2>/dev/null && return 0
		sleep 0.2
	done
	echo "server on $HOST:$1 did not start" >&2; return 1
}

start() {
	stop
	install
	rm -rf "$RUN"; mkdir -p "$RUN" /var/run/vsftpd/empty /run/sshd
	keys
	account
	vsftpd_conf "$FTP_PORT" NO > "$RUN/vsftpd-explicit.conf"
	vsftpd_conf "$FTPS_IMPLICIT_PORT" YES > "$RUN/vsftpd-implicit.conf"
	sshd_conf > "$RUN/sshd_config"
	vsftpd "$RUN/vsftpd-explicit.conf"
	vsftpd "$RUN/vsftpd-implicit.conf"
	/usr/sbin/sshd -f "$RUN/sshd_config" -E "$RUN/sshd.log"
	mkdir -p "$RUN/www/dir"; echo "hello over http" > "$RUN/www/hello.txt"; echo "inner" > "$RUN/www/dir/inner.txt"
	nginx_conf > "$RUN/nginx.conf"; /usr/sbin/nginx -c "$RUN/nginx.conf"
	tinyproxy_conf > "$RUN/tinyproxy.conf"; tinyproxy -c "$RUN/tinyproxy.conf"
	wait_port "$FTP_PORT"; wait_port "$FTPS_IMPLICIT_PORT"; wait_port "$SSH_PORT"
	ssh -f -N -D "$HOST:$SOCKS_PORT" -o BatchMode=yes -o UserKnownHostsFile="$RUN/known_hosts" \
		-i "$RUN/id_rsa" -p "$SSH_PORT" "$USER_NAME@$HOST"
	wait_port "$HTTP_PORT"; wait_port "$HTTP_PROXY_PORT"; wait_port "$SOCKS_PORT"
	echo "test servers up on $HOST: ftp/ftps $FTP_PORT, implicit ftps $FTPS_IMPLICIT_PORT, ssh $SSH_PORT," \
		"http $HTTP_PORT, http proxy $HTTP_PROXY_PORT, socks5 $SOCKS_PORT"
}

case "${1:-start}" in
	start) start ;;
	stop) stop ;;
	*) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac
