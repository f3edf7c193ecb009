#!/usr/bin/env bash
# Starts pcscd with four virtual readers of Debian's vsmartcard-vpcd (a stand-in for real
# PC/SC readers): "Virtual PCD 00 00" (port 35963), "Virtual PCD 00 01" (35964) from Debian's
# own /etc/reader.conf.d/vpcd, and "Virtual PCD 2 00 00" (35965), "Virtual PCD 2 00 01"
# (35966) from reader.conf beside this file. A card stand-in that connects to a port is the
# card in that reader.
set -e
cp "$(dirname "$0")/reader.conf" /etc/reader.conf.d/vpcd2
# The driver keeps its slots in static memory, so the second pair of readers loads its own copy
# of it; with one shared library "Virtual PCD 2 00 0x" would share the slots of "Virtual PCD 00 0x".
# A running pcscd maps that copy: it is written anew only when it differs, as a new file.
cmp -s /usr/lib/pcsc/drivers/serial/libifdvpcd.so /usr/lib/pcsc/drivers/serial/libifdvpcd2.so ||
    cp --remove-destination /usr/lib/pcsc/drivers/serial/libifdvpcd.so /usr/lib/pcsc/drivers/serial/libifdvpcd2.so
pkill -x pcscd || true
sleep 1
pcscd
sleep 2
