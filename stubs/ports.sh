#!/usr/bin/env bash
# The port setting for tests and runs: runs the command where the serial port list
# (/sys/class/tty) holds ttyUSB0 alone, so that the tool sees only the device stand-in linked at
# /dev/ttyUSB0, and never this machine's console.
exec unshare -m bash -c 'mount -t tmpfs ports /sys/class/tty && mkdir -p /sys/class/tty/ttyUSB0/device/tty && exec "$@"' ports "$@"
