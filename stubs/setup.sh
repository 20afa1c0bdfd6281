#!/usr/bin/env bash
# Prepares this machine for the program and its stand-ins: Mono, Xvfb, Hangul fonts, pwsh (the
# PowerShell dotnet tool the powershell.exe stand-in hands scripts to), the stand-in centers' host
# names on this machine and their certificate in the system CA store (Mono's store follows it
# through ca-certificates-mono). Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! fc-list | grep -qi nanum; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel ca-certificates-mono xvfb xauth fonts-nanum openssl >/dev/null
fi
export PATH="$PATH:$HOME/.dotnet/tools"
command -v pwsh >/dev/null || dotnet tool install -g PowerShell --version 7.6.10 >/dev/null
for h in profiles.example heartbeat.example updates.example; do
    grep -q " $h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
ln -sf $here/windows/cmd.exe /usr/local/bin/cmd.exe   # cmd.exe stand-in: Mono's system folder is empty, so PATH finds it
# One certificate for the three centers, signed by a CA made on this machine and trusted here.
tls=/var/lib/lannedor-stubs
if [ ! -f $tls/server.crt ]; then
    mkdir -p $tls && cd $tls
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=LanneDor stand-in CA" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=profiles.example" 2>/dev/null
    printf "subjectAltName=DNS:profiles.example,DNS:heartbeat.example,DNS:updates.example\n" > san.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 825 -extfile san.ext 2>/dev/null
    cp ca.crt /usr/local/share/ca-certificates/lannedor-stubs.crt
    update-ca-certificates >/dev/null 2>&1
fi
# Windows program stand-ins: Mono's system folder is empty, so these names are looked up on PATH;
# "WindowsPowerShell\v1.0\powershell.exe" is found there under its literal name and then opened
# with slashes, so it is linked both ways.
for f in explorer.exe notepad.exe msiexec.exe; do ln -sf $here/windows/$f /usr/local/bin/$f; done
mkdir -p /usr/local/bin/WindowsPowerShell/v1.0
ln -sf $here/windows/powershell.exe /usr/local/bin/WindowsPowerShell/v1.0/powershell.exe
ln -sf $here/windows/powershell.exe '/usr/local/bin/WindowsPowerShell\v1.0\powershell.exe'
mkdir -p /var/lib/lannedor-stubs && ln -sf $here/windows/usb-devices.json /var/lib/lannedor-stubs/usb-devices.json  # USB printers "attached" (UsbInstall.ps1)
