#!/usr/bin/env bash
# Prepares this machine for CloudPrinter's tests and runs (safe to run twice): installs Mono, CUPS, cups-pdf,
# poppler-utils and openssl, starts cupsd, adds one cups-pdf queue per department printer (the printers are devices:
# each queue writes every job as a PDF into /var/spool/cups-pdf/NAME), and makes the stand-in server's certificate.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-complete cups printer-driver-cups-pdf poppler-utils openssl; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
lpstat -r 2>/dev/null | grep -q "is running" || cupsd
for i in $(seq 40); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
for name in Cashier Kitchen Bar Invoice; do
  mkdir -p /var/spool/cups-pdf/$name
  printf 'Out /var/spool/cups-pdf/%s\nLabel 2\n' $name > /etc/cups/cups-pdf-$name.conf
  lpstat -p $name >/dev/null 2>&1 || lpadmin -p $name -E -v cups-pdf:/$name -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd 2>/dev/null
done
if [ ! -f CloudServer/server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -keyout CloudServer/server.key.pem -out CloudServer/server.pem 2>/dev/null
  openssl pkcs12 -export -legacy -in CloudServer/server.pem -inkey CloudServer/server.key.pem -out CloudServer/server.pfx -passout pass:cloudprinter
fi
