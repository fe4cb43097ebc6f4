#!/bin/bash
# Stand-in for the app that starts the update helper, an outside program (its update step only).
# Usage: app-stand-in.sh <folder> <version> [helper .exe]
# Puts the installer stand-in into <folder>/updates/<version>/ under the installer's file name,
# writes launch-ticket.json there with this script's PID as parentPid, starts the helper under
# mono with --ticket, waits for its ready marker and exits, as the app does before an update.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
version=$2
dir=$(mkdir -p "$1/updates/$version" && cd "$1/updates/$version" && pwd)
helper=${3:-$here/../src/bin/Debug/net48/UpdateLaunchHost.exe}
installer="Mivelin-Setup-$version.exe"
cp "$here/installer-stand-in.sh" "$dir/$installer"
chmod +x "$dir/$installer"
random() { head -c 16 /dev/urandom | od -An -tx1 | tr -d ' \n'; }
nonce=$(random)
marker="launcher-ready-$(random).json"
rm -f "$dir/launcher-status.json"
cat > "$dir/launch-ticket.json" <<JSON
{
  "schemaVersion": 1,
  "nonce": "$nonce",
  "createdAt": "$(date -u +%Y-%m-%dT%H:%M:%SZ)",
  "expiresAt": "$(date -u -d '+5 minutes' +%Y-%m-%dT%H:%M:%SZ)",
  "parentPid": $$,
  "normalizedVersion": "$version",
  "installerFileName": "$installer",
  "expectedFileSize": $(stat -c %s "$dir/$installer"),
  "expectedSha256": "$(sha256sum "$dir/$installer" | cut -d' ' -f1)",
  "appExecutableName": "app-stand-in.exe",
  "appExecutablePathHash": "$(echo -n "$here/app-stand-in.sh" | sha256sum | cut -d' ' -f1)",
  "launcherReadyMarkerFileName": "$marker",
  "launcherStatusFileName": "launcher-status.json",
  "launchAttemptId": "$(random)",
  "parentWaitTimeoutMs": 45000,
  "processWaitTimeoutMs": 45000,
  "stabilityDelayMs": 1000,
  "appProcessNames": ["app-stand-in.exe"]
}
JSON
mono "$helper" --ticket "$dir/launch-ticket.json" &
helperPid=$!
while [ ! -e "$dir/$marker" ]; do
  if ! kill -0 "$helperPid" 2>/dev/null; then
    wait "$helperPid" && code=0 || code=$?
    echo "helper exited with $code before its ready marker" >&2
    exit 1
  fi
  sleep 0.1
done
echo "helper ready; exiting so it can start the installer: $dir/launcher-status.json"
