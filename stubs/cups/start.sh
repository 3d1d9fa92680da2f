#!/bin/bash
# Plain stand-in for a printer: Debian's CUPS with a cups-pdf queue "PDF" made the default
# destination, writing each job as a PDF into OUTDIR. Usage: start.sh OUTDIR
set -e
out=$1
mkdir -p "$out" && chmod 777 "$out"
sed -i "s|^#\?Out .*|Out $out|;s|^#\?AnonDirName .*|AnonDirName $out|" /etc/cups/cups-pdf.conf
grep -q "^AnonDirName" /etc/cups/cups-pdf.conf || echo "AnonDirName $out" >> /etc/cups/cups-pdf.conf
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
