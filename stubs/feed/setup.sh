#!/bin/sh
# Points the update host joincalletor.example at this machine for server.py (needs root): maps
# the name to 127.0.0.1 in /etc/hosts, makes a self-signed certificate for it, and adds that
# certificate to Mono's trusted store. The certificate is made once for the machine, in
# /usr/local/share/calletor-feed, since a second certificate of the same name failed to verify under Mono.
mkdir -p /usr/local/share/calletor-feed && cd /usr/local/share/calletor-feed || exit 1
grep -q "joincalletor.example" /etc/hosts || echo "127.0.0.1 joincalletor.example" >> /etc/hosts
[ -f cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=joincalletor.example \
  -addext subjectAltName=DNS:joincalletor.example -keyout key.pem -out cert.pem 2>/dev/null
cert-sync --quiet cert.pem
