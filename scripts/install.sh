#!/usr/bin/env bash
# One-time setup of a fresh Debian machine: the programs the server calls (ffmpeg, headless Chromium,
# the watermark font, the SMTP test server) and the panel's front-end files (npm packages → wwwroot/lib,
# generated wwwroot/tailwind.css).
set -euo pipefail
cd "$(dirname "$0")/.."
need=()
for p in ffmpeg chromium chromium-headless-shell fonts-dejavu-core python3-aiosmtpd; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  SUDO=""; [ "$(id -u)" -ne 0 ] && SUDO="sudo"
  $SUDO apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq "${need[@]}"
fi
(cd 002_LedPlayerWeb && npm ci --no-audit --no-fund && npm run build)
