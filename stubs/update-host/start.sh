#!/usr/bin/env bash
# Starts the stand-in for the launcher's update host (server.py beside this file), as root:
# points launcher-host.example at this machine, makes the machine trust a self-signed
# certificate for it, and serves /tmp/launcher-host/site, the folder the tests fill, on port 443.
# A second start finds the server running and leaves it.
set -euo pipefail
host=launcher-host.example
state=/tmp/launcher-host
mkdir -p "$state/site"

grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts

if [ ! -f "$state/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" \
        -addext "subjectAltName=DNS:$host" -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/$host.crt
if ! cmp -s "$state/cert.pem" "$trusted"; then
    cp "$state/cert.pem" "$trusted"
    update-ca-certificates >/dev/null
fi

listening() { (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
if ! listening; then
    nohup python3 "$(dirname "$0")/server.py" "$state/site" "$state/cert.pem" "$state/key.pem" \
        >"$state/server.log" 2>&1 </dev/null &
    for _ in $(seq 50); do listening && exit 0; sleep 0.1; done
    echo "the update-host stand-in did not start; see $state/server.log" >&2
    exit 1
fi
