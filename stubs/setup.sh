#!/usr/bin/env bash
# Sets up this Linux machine for the build and the tests (run as root; safe to run again).
set -e
cd "$(dirname "$0")"
need=""
command -v mono >/dev/null || need="$need mono-complete"
command -v 7zz >/dev/null || need="$need 7zip"
command -v gcc >/dev/null || need="$need gcc"
command -v openssl >/dev/null || need="$need openssl ca-certificates"
if [ -n "$need" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $need; fi
gcc -shared -fPIC -O2 -o kernel32/libkernel32.so kernel32/kernel32.c
cd update-server
[ -f cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=update.sylevo.com" \
    -addext "subjectAltName=DNS:update.sylevo.com" -keyout key.pem -out cert.pem 2>/dev/null
if ! cmp -s cert.pem /usr/local/share/ca-certificates/sylevo-update.crt; then
    # Mono's store keeps one certificate a name: the old one goes out before the new one comes in.
    rm -f /usr/local/share/ca-certificates/sylevo-update.crt && update-ca-certificates >/dev/null
    cp cert.pem /usr/local/share/ca-certificates/sylevo-update.crt && update-ca-certificates >/dev/null
fi
grep -q " update.sylevo.com$" /etc/hosts || echo "127.0.0.1 update.sylevo.com" >> /etc/hosts
