#!/usr/bin/env bash
# Stand-in for the two release hosts, releases.example and mirror.example: serves the folder
# www/ beside this script (or the one given) over HTTPS on 127.0.0.1:443 with python3's
# http.server, so FOLDER/downloads/tweaker/NAME is both Feed+NAME and Mirror+NAME. Static files
# only. Run as root: it makes a throwaway CA and a certificate for both names (outside git), has
# Mono trust the CA and maps both names to 127.0.0.1 in /etc/hosts. Running it again restarts it.
set -eu
www=$(mkdir -p "${1:-$(dirname "$0")/www}/downloads/tweaker" && cd "${1:-$(dirname "$0")/www}" && pwd)
state=${TMPDIR:-/tmp}/release-server
mkdir -p "$state" && cd "$state"
if [ ! -f host.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Release stand-in CA" \
        -keyout ca.key -out ca.pem 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=releases.example" -keyout host.key -out host.csr 2>/dev/null
    printf 'subjectAltName=DNS:releases.example,DNS:mirror.example\n' > host.ext
    openssl x509 -req -days 3650 -in host.csr -CA ca.pem -CAkey ca.key -CAcreateserial \
        -extfile host.ext -out host.pem 2>/dev/null
fi
cert-sync --quiet --user ca.pem
for name in releases.example mirror.example; do
    grep -q "[[:space:]]$name\b" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
[ -f server.pid ] && kill "$(cat server.pid)" 2>/dev/null && sleep 0.5
cd "$www"
setsid python3 -c '
import http.server,ssl,sys
server=http.server.ThreadingHTTPServer(("127.0.0.1",443),http.server.SimpleHTTPRequestHandler)
context=ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER);context.load_cert_chain(sys.argv[1],sys.argv[2])
server.socket=context.wrap_socket(server.socket,server_side=True)
server.serve_forever()' "$state/host.pem" "$state/host.key" > "$state/server.log" 2>&1 < /dev/null &
echo $! > "$state/server.pid"
for _ in $(seq 50); do
    python3 -c 'import socket;socket.create_connection(("127.0.0.1",443),1)' 2>/dev/null && exit 0
    sleep 0.1
done
echo "release server did not start; see $state/server.log" >&2; exit 1
