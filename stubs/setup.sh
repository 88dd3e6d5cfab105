#!/usr/bin/env bash
# Prepares this machine for the program, for the README's Test and Start commands alike; each step
# is skipped when already done: Debian's packages, the CUPS scheduler run under the name spoolsv
# (the print spooler's process name), a cups-pdf printer PDF as the default, the build, and the OCR
# service stand-in (stubs/OcrService) on http://127.0.0.1:5080.
set -euo pipefail
cd "$(dirname "$0")/.."

packages=(cups cups-bsd printer-driver-cups-pdf libgdiplus tesseract-ocr gcc curl)
if ! dpkg -s "${packages[@]}" >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${packages[@]}" >/dev/null
fi

if ! pidof spoolsv >/dev/null; then
  pkill -x cupsd || true
  ln -sf /usr/sbin/cupsd /usr/local/sbin/spoolsv
  /usr/local/sbin/spoolsv
  timeout 60 bash -c 'until LC_ALL=C lpstat -r | grep -qx "scheduler is running"; do sleep 0.5; done'
fi

if ! lpstat -p PDF >/dev/null 2>&1; then
  lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
  lpadmin -d PDF
fi

dotnet build PrintSharp.slnx -v quiet -nologo

if ! curl -s -o /dev/null http://127.0.0.1:5080/; then
  nohup dotnet stubs/OcrService/bin/Debug/net10.0/OcrService.dll --urls http://127.0.0.1:5080 >/tmp/ocr-service.log 2>&1 &
  timeout 60 bash -c 'until curl -s -o /dev/null http://127.0.0.1:5080/; do sleep 0.5; done'
fi
