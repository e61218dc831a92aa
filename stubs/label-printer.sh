#!/usr/bin/env bash
# Stand-in for a physical label printer: installs Debian's CUPS when missing, starts cupsd and adds
# the queue "Label-Printer", which writes every job it receives to a file (default
# /tmp/label-printer.out; another path may be given as the first argument).
set -euo pipefail
out="${1:-/tmp/label-printer.out}"
dpkg -s cups >/dev/null 2>&1 || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups >/dev/null; }
grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
pkill -x cupsd 2>/dev/null && sleep 1 || true
cupsd
for _ in $(seq 40); do lpstat -r >/dev/null 2>&1 && break; sleep 0.25; done
touch "$out"; chmod 666 "$out"
lpadmin -p Label-Printer -E -v "file://$out" -m drv:///sample.drv/generic.ppd
echo "Label-Printer is ready; each print job is written to $out"
