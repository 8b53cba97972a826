#!/usr/bin/env bash
# Starts the servers the transport tests talk to, all on 127.0.0.1, for the user lt / ltpass:
#   FTP and FTPS (explicit TLS)  vsftpd   port 2121, root /home/lt
#   SFTP                         sshd     port 2222, root /home/lt
#   WebDAV                       apache2  port 8080, root /dav
# Needs root and the Debian packages vsftpd, openssh-server, apache2, openssl, mono-devel.
set -e
id lt >/dev/null 2>&1 || useradd -m -s /bin/bash lt
echo 'lt:ltpass' | chpasswd
mkdir -p /var/run/vsftpd/empty /run/sshd

# FTPS needs a certificate the client trusts: a test CA, trusted by Mono for this user, signs
# the server's certificate for 127.0.0.1.
c=/etc/ltcerts
if [ ! -f $c/server.pem ]; then
  mkdir -p $c
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=LanTransfer test CA" \
    -keyout $c/ca.key -out $c/ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout $c/server.key -out $c/server.csr 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1\n' > $c/ext.cnf
  openssl x509 -req -in $c/server.csr -CA $c/ca.pem -CAkey $c/ca.key -CAcreateserial -days 3650 \
    -extfile $c/ext.cnf -out $c/server.pem 2>/dev/null
fi
cert-sync --quiet --user $c/ca.pem

pkill -f vsftpd-lt.conf || true
cat > /etc/vsftpd-lt.conf <<'CONF'
listen=YES
listen_address=127.0.0.1
listen_port=2121
background=YES
local_enable=YES
write_enable=YES
local_umask=022
pasv_enable=YES
pasv_min_port=40000
pasv_max_port=40100
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
ssl_enable=YES
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
rsa_cert_file=/etc/ltcerts/server.pem
rsa_private_key_file=/etc/ltcerts/server.key
CONF
vsftpd /etc/vsftpd-lt.conf

ssh-keygen -A >/dev/null
pkill -f sshd-lt.conf || true
cat > /etc/ssh/sshd-lt.conf <<'CONF'
Port 2222
ListenAddress 127.0.0.1
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
Subsystem sftp internal-sftp
PidFile /run/sshd-lt.pid
CONF
/usr/sbin/sshd -f /etc/ssh/sshd-lt.conf

mkdir -p /srv/ltdav/dav /var/lib/ltdav
chown -R www-data:www-data /srv/ltdav /var/lib/ltdav
htpasswd -cb /etc/apache2/ltdav.passwd lt ltpass >/dev/null 2>&1
cat > /etc/apache2/sites-available/ltdav.conf <<'CONF'
Listen 127.0.0.1:8080
DavLockDB /var/lib/ltdav/lock
<VirtualHost 127.0.0.1:8080>
    DocumentRoot /srv/ltdav
    <Directory /srv/ltdav/dav>
        DAV On
        AuthType Basic
        AuthName "ltdav"
        AuthUserFile /etc/apache2/ltdav.passwd
        Require valid-user
    </Directory>
</VirtualHost>
CONF
a2enmod -q dav dav_fs auth_basic >/dev/null
a2ensite -q ltdav >/dev/null
apache2ctl -k stop >/dev/null 2>&1 || true
sleep 1
apache2ctl -k start
sleep 1
echo "servers up: ftp 2121, sftp 2222, webdav 8080"
