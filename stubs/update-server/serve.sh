#!/bin/bash
# Stand-in for the update server: Debian's nginx serves a web root (default /var/tmp/update-server/www,
# filled by publish.sh) over TLS on 127.0.0.1:443 under the updater's host name, which /etc/hosts
# points at this machine. A local CA, made once, signs the server certificate and Mono trusts it.
# Usage (as root): serve.sh [web root] | serve.sh stop
set -e
host=update.launcher-host.example state=/var/tmp/update-server
www=$(realpath -m "${1:-$state/www}")
[ -f $state/nginx.pid ] && { nginx -c $state/nginx.conf -s quit 2>/dev/null || true; sleep 0.5; }
[ "$1" = stop ] && exit 0
mkdir -p $state "$www"
if [ ! -f $state/server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Local update CA $(date +%s%N)" -keyout $state/ca.key -out $state/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout $state/server.key -out $state/server.csr 2>/dev/null
  openssl x509 -req -in $state/server.csr -CA $state/ca.crt -CAkey $state/ca.key -CAcreateserial -days 3650 \
    -extfile <(printf 'subjectAltName=DNS:%s' $host) -out $state/server.crt 2>/dev/null
fi
cert-sync --quiet $state/ca.crt
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
cat > $state/nginx.conf <<CONF
worker_processes 1;
pid $state/nginx.pid;
error_log $state/error.log;
events {}
http {
  access_log $state/access.log;
  server {
    listen 127.0.0.1:443 ssl;
    server_name $host;
    ssl_certificate $state/server.crt;
    ssl_certificate_key $state/server.key;
    root $www;
  }
}
CONF
nginx -c $state/nginx.conf
