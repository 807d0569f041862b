#!/usr/bin/env bash
# Lets this machine reach the stand-in Exchange Web Services server at the address the Exchange
# part names (https://webmail.northwind.example/EWS/Exchange.asmx): maps that host name to
# 127.0.0.1 and trusts a self-signed certificate for it (kept in certs/, served by the stand-in
# server). Needs root.
set -euo pipefail
host=webmail.northwind.example
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir"
if [ ! -f "$dir/$host.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" \
    -addext "subjectAltName=DNS:$host" -keyout "$dir/$host.key" -out "$dir/$host.pem" 2>/dev/null
fi
cp "$dir/$host.pem" "/usr/local/share/ca-certificates/$host.crt"
update-ca-certificates >/dev/null 2>&1
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
