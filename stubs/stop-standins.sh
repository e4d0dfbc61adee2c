#!/usr/bin/env bash
# Stops the stand-ins for DalveTro's outside servers (GF web API server, S3, SMB share) that
# start-standins.sh started, by the PIDs it wrote to stubs/.run/pids. Leaves data in stubs/.run/.
set -uo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PIDS="$HERE/.run/pids"

[ -f "$PIDS" ] || { echo "[standins] nothing to stop (no $PIDS)"; exit 0; }

# Only a PID whose command line still names the stand-in is ours (guards against PID reuse).
ours() { # name pid
    local cmd
    [ -r "/proc/$2/cmdline" ] || return 1
    cmd="$(tr '\0' ' ' < "/proc/$2/cmdline" 2>/dev/null)" || return 1
    case "$1" in
        server) [[ "$cmd" == *StandInServer* ]] ;;
        s3)     [[ "$cmd" == *s3rver* ]] ;;
        smb)    [[ "$cmd" == *smbd* ]] ;;
        *)      return 1 ;;
    esac
}

while read -r name pid; do
    [ -n "${pid:-}" ] || continue
    if ours "$name" "$pid"; then
        echo "[standins] stopping $name (pid $pid)"
        kill -TERM "$pid" 2>/dev/null
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        if kill -0 "$pid" 2>/dev/null; then
            echo "[standins] $name (pid $pid) did not stop, killing it"
            pkill -KILL -P "$pid" 2>/dev/null
            kill -KILL "$pid" 2>/dev/null
        fi
    fi
done < "$PIDS"
rm -f "$PIDS"
