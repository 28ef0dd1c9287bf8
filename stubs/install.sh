#!/usr/bin/env bash
# Stand-in for what the Windows installer and the network did for the helper: installs the
# Debian packages, lays the registry key that Windows has, points helper.example at this machine and makes its HTTPS certificate here
# (where HttpListener serves it on port 54036 and where Mono's WebClient trusts it).
# A second run changes nothing. No key is committed: it is made on the machine.
set -euo pipefail
packages="mono-devel mono-4.0-service libgdiplus xvfb xauth openssl ca-certificates-mono"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
# HKLM\Software\Microsoft, which every Windows has and RegisterScheme opens (Mono keeps names in lower case)
mkdir -p /etc/mono/registry/LocalMachine/software/microsoft
grep -q ' helper\.example$' /etc/hosts || echo '127.0.0.1 helper.example' >> /etc/hosts
dir="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/httplistener"
crt=/usr/local/share/ca-certificates/helper.example.crt
if [ ! -f "$dir/54036.cer" ] || [ ! -f "$dir/54036.pvk" ] || [ ! -f "$crt" ]; then
  mkdir -p "$dir"
  tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$tmp/key.pem" -out "$tmp/cert.pem" -days 3650 \
    -subj "/CN=helper.example" -addext "subjectAltName=DNS:helper.example"
  openssl x509 -in "$tmp/cert.pem" -outform DER -out "$dir/54036.cer"
  openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$dir/54036.pvk"
  cp "$tmp/cert.pem" "$crt"
  rm -rf "$tmp"
  update-ca-certificates
  cert-sync /etc/ssl/certs/ca-certificates.crt
fi
