#!/bin/bash
# Makes the NTFS volume RecoveryTests scans: keep.txt, and Docs/<name of CONTENT> written and then
# deleted through ntfs-3g, as a user deletes a file. Needs root, mkntfs and ntfs-3g (FUSE).
# Usage: make-ntfs-volume.sh VOLUME CONTENT
set -euo pipefail
volume=$1; content=$2; m=$(mktemp -d); pid=
export PATH=$PATH:/sbin:/usr/sbin
trap 'if [ -n "$pid" ]; then fusermount -u "$m" 2>/dev/null || true; wait $pid || true; fi; rmdir "$m"' EXIT
truncate -s 22M "$volume"
mkntfs -F -Q -q -s 512 -p 2048 -H 255 -S 63 -L Test "$volume"
# In the foreground of a background job, so the volume is written out when the job ends.
ntfs-3g -o no_detach "$volume" "$m" > /dev/null & pid=$!
until mountpoint -q "$m"; do kill -0 $pid; sleep 0.1; done
mkdir "$m/Docs"
echo "still here" > "$m/keep.txt"
cp "$content" "$m/Docs/"
sync
rm "$m/Docs/$(basename "$content")"
fusermount -u "$m"; wait $pid; pid=
