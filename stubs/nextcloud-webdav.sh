#!/usr/bin/env bash
# Stand-in for the Nextcloud server, which can't be had here: rclone serves FOLDER over WebDAV
# as USER's files at http://127.0.0.1:PORT/remote.php/dav/files/USER/, behind Basic auth.
# Usage: nextcloud-webdav.sh FOLDER USER PASSWORD [PORT]   (PORT: $NEXTCLOUD_STUB_PORT, else 8080)
# The directory cache is off, so a file deleted in FOLDER leaves the listing at once.
set -euo pipefail
port=${4:-${NEXTCLOUD_STUB_PORT:-8080}}
exec rclone serve webdav "$1" --addr "127.0.0.1:$port" --baseurl "/remote.php/dav/files/$2" \
  --user "$2" --pass "$3" --dir-cache-time 0s --poll-interval 0
