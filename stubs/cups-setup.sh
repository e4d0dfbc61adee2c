#!/usr/bin/env bash
# Stands in for the macOS print system (CUPS) that MacPhotoPrintService, MacPrinterPpdService and
# CupsPpd3Helper call: Debian's cupsd with a cups-pdf queue "PDF" (the default destination) that
# writes every job as a PDF file, plus /usr/lib/libcups.2.dylib -> libcups.so.2 so the
# [DllImport] of the macOS name resolves. Idempotent: installs what is missing, starts cupsd if it
# is not running, adds the queue if it is missing. Run as root. Prints the folder the PDFs land in.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive LANG=C LC_ALL=C
log() { echo "[cups $(date +%T)] $*"; }
die() { echo "[cups $(date +%T)] ERROR: $*" >&2; exit 1; }
[ "$(id -u)" = 0 ] || die "run as root (needs apt-get, cupsd and lpadmin)"

# ---------------------------------------------------------------- install what is missing
missing=()
for pkg in cups cups-client cups-filters printer-driver-cups-pdf ghostscript; do
    dpkg-query -W -f='${Status}' "$pkg" 2>/dev/null | grep -q 'install ok installed' || missing+=("$pkg")
done
source "$(dirname "${BASH_SOURCE[0]}")/apt-missing.sh"
if [ ${#missing[@]} -gt 0 ]; then apt_install "${missing[@]}"; fi

# ---------------------------------------------------------------- libcups under its macOS name
lib="$(ls /usr/lib/*-linux-gnu/libcups.so.2 2>/dev/null | head -1)"
[ -n "$lib" ] || die "libcups.so.2 not found"
if [ "$(readlink -f /usr/lib/libcups.2.dylib 2>/dev/null)" != "$(readlink -f "$lib")" ]; then
    ln -sf "$lib" /usr/lib/libcups.2.dylib
    log "linked /usr/lib/libcups.2.dylib -> $lib"
fi

# ---------------------------------------------------------------- cupsd
if ! lpstat -r 2>/dev/null | grep -q 'scheduler is running'; then
    log "starting cupsd"
    /usr/sbin/cupsd   # forks into the background
    for _ in $(seq 60); do lpstat -r 2>/dev/null | grep -q 'scheduler is running' && break; sleep 0.5; done
    lpstat -r 2>/dev/null | grep -q 'scheduler is running' || die "cupsd did not start"
fi

# ---------------------------------------------------------------- queue PDF (cups-pdf), default
if ! lpstat -p PDF >/dev/null 2>&1; then
    ppd=/usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
    [ -f "$ppd" ] || die "the cups-pdf PPD is missing ($ppd)"
    lpadmin -p PDF -v cups-pdf:/ -P "$ppd" -E || die "lpadmin -p PDF failed"
    log "added queue PDF ($ppd)"
fi
cupsenable PDF; cupsaccept PDF
[ "$(lpstat -d | sed -n 's/^system default destination: //p')" = PDF ] || lpadmin -d PDF

# ---------------------------------------------------------------- where the PDFs land
out="$(sed -n 's/^Out[[:space:]]\+//p' /etc/cups/cups-pdf.conf 2>/dev/null | tail -1)"
[ -n "$out" ] || out='${HOME}/PDF'
log "queue PDF is ready (default destination); PDFs land in cups-pdf's Out folder '$out' (for jobs of $(id -un): ${out//'${HOME}'/$HOME})"
