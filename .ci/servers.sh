#!/bin/bash
# Real servers for the tests, on loopback ports: openssh-server (SFTP, the storage target) on 2222
# and vsftpd (FTP target) on 2121, both with the account dalnozo / dalnozo-test.
# Usage: bash .ci/servers.sh   (as root; installs the Debian packages when missing)
set -e
if ! [ -x /usr/sbin/sshd ] || ! [ -x /usr/sbin/vsftpd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server vsftpd >/dev/null
fi
id dalnozo >/dev/null 2>&1 || useradd -m -s /bin/bash dalnozo
echo 'dalnozo:dalnozo-test' | chpasswd
D=/tmp/talriza-servers; mkdir -p $D /run/sshd /var/run/vsftpd/empty
[ -f $D/host_ed25519 ] || ssh-keygen -q -t ed25519 -N '' -f $D/host_ed25519
cat > $D/sshd_config <<CFG
ListenAddress 127.0.0.1
Port 2222
HostKey $D/host_ed25519
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
PidFile $D/sshd.pid
Subsystem sftp internal-sftp
CFG
cat > $D/vsftpd.conf <<CFG
listen=YES
listen_address=127.0.0.1
listen_port=2121
anonymous_enable=NO
local_enable=YES
write_enable=YES
chroot_local_user=YES
allow_writeable_chroot=YES
local_umask=022
pasv_enable=YES
pasv_min_port=40000
pasv_max_port=40100
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
background=YES
CFG
pkill -f "sshd -f $D/sshd_config" 2>/dev/null || true
pkill -f "vsftpd $D/vsftpd.conf" 2>/dev/null || true
sleep 0.5
/usr/sbin/sshd -f $D/sshd_config </dev/null >/dev/null 2>&1
/usr/sbin/vsftpd $D/vsftpd.conf </dev/null >/dev/null 2>&1
echo "SFTP 127.0.0.1:2222, FTP 127.0.0.1:2121, Konto dalnozo / dalnozo-test"
