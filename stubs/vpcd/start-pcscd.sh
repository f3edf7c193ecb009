#!/usr/bin/env bash
# Starts pcscd with four virtual readers of Debian's vsmartcard-vpcd (a stand-in for real
# PC/SC readers): "Virtual PCD 00 00" (port 35963), "Virtual PCD 00 01" (35964) from Debian's
# own /etc/reader.conf.d/vpcd, and "Virtual PCD 2 00 00" (35965), "Virtual PCD 2 00 01"
# (35966) from reader.conf beside this file. A card stand-in that connects to a port is the
# card in that reader.
set -e
cp "$(dirname "$0")/reader.conf" /etc/reader.conf.d/vpcd2
# vpcd keeps its slots in static variables indexed by slot number, so a second reader.conf entry
# using the same driver file takes over the first one's slots (all four readers would poll ports
# 35965/35966). A copy of the driver under another name is loaded as a separate instance.
cp /usr/lib/pcsc/drivers/serial/libifdvpcd.so /usr/lib/pcsc/drivers/serial/libifdvpcd2.so
pkill -x pcscd || true
sleep 1
pcscd
sleep 2
