#!/bin/sh
# Stand-in for Windows' format.com on a RAM disk: "X: /FS:NTFS /V:label /Q /Y" gives drive X a
# new, empty RAM file system, a tmpfs mounted from a /dev/ source at $RAMDISK_ROOT/X (default
# /tmp/ramdisks/X), replacing one already mounted there. A bad argument fails.
exec 2>&1
case "$1" in
    [A-Za-z]:) drive=${1%:} ;;
    *) echo "format.com stand-in: bad drive: $1"; exit 1 ;;
esac
shift
for arg in "$@"; do
    case "$arg" in
        /FS:*|/V:*|/Q|/Y) ;;
        *) echo "format.com stand-in: bad argument: $arg"; exit 1 ;;
    esac
done
dir=${RAMDISK_ROOT:-/tmp/ramdisks}/$drive
mkdir -p "$dir" || exit 1
mountpoint -q "$dir" && { umount "$dir" || exit 1; }
mount -t tmpfs -o size=16m "/dev/ramdisk-$drive" "$dir"
