#!/bin/sh
# Stand-in for the real update installer, an outside program. The helper starts it under the
# installer's file name; it records that it ran (time and arguments) in installer-ran.log beside
# itself and exits 0.
echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) $*" >> "$(dirname "$0")/installer-ran.log"
