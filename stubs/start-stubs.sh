#!/usr/bin/env bash
# Starts the local replacements the program talks to, unless they already run:
#   - chrony as NTP server on 127.0.0.1 and ::1 (stubs/chrony.conf), instead of public NTP servers;
#   - the update manifest stubs/update/version.json on http://127.0.0.1:8765/version.json, instead
#     of the update server (TIMESERVER_UPDATE_MANIFEST_URL points the program at it).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p /tmp/timeserver-chrony
if [[ ! -s /tmp/timeserver-chrony/chronyd.pid ]] || ! kill -0 "$(cat /tmp/timeserver-chrony/chronyd.pid)" 2>/dev/null; then
  chronyd -x -f "$here/chrony.conf"
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; then
  nohup python3 -m http.server 8765 --bind 127.0.0.1 --directory "$here/update" >/tmp/timeserver-update-server.log 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null && break; sleep 0.1; done
fi
