#!/bin/sh
# Installs what the stand-ins need (Debian packages) and puts each stand-in at its macOS path.
# Runs as root, as on these machines.
set -e
here=$(cd "$(dirname "$0")" && pwd)
need=""
# python3-dbus and python3-gi serve the tray scripts in ../shared/tray and the tray test.
for pair in Xvfb:xvfb xprintidle:xprintidle xset:x11-xserver-utils xdotool:xdotool dbus-run-session:dbus \
            /usr/bin/python3:python3 /usr/lib/python3/dist-packages/dbus:python3-dbus /usr/lib/python3/dist-packages/gi:python3-gi; do
  command -v "${pair%%:*}" >/dev/null 2>&1 || [ -e "${pair%%:*}" ] || need="$need ${pair#*:}"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
install -m 755 "$here/afplay" /usr/bin/afplay
install -m 755 "$here/open" /usr/bin/open
install -m 755 "$here/osascript" /usr/bin/osascript
install -m 755 "$here/pmset" /usr/bin/pmset
install -m 755 "$here/ioreg" /usr/sbin/ioreg
echo "stand-ins installed"
