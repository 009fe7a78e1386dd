#!/usr/bin/env bash
# Builds the stand-ins for the product's installer and the client's SAS helper, starts the SAS helper
# and the stand-in update service (stubs/update-server.py) in the background, each once, and prints
# the ZALDENO_PUBLIC_URL that points the library at them. Optional argument: the release version
# that the update service offers (14 digits; default 20270101000000, newer than BuildInfo.Version).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p run
mcs -nologo -out:run/installer.exe Installer.cs >&2
mcs -nologo -out:run/sas-helper.exe SasHelper.cs >&2

start() {
    local name=$1
    shift
    if [ -f "run/$name.pid" ] && kill -0 "$(cat "run/$name.pid")" 2>/dev/null; then
        return
    fi
    nohup "$@" > "run/$name.log" 2>&1 &
    echo $! > "run/$name.pid"
}

start sas-helper mono run/sas-helper.exe
start update-server python3 update-server.py 47443 "${1:-20270101000000}" run/installer.exe
for attempt in $(seq 50); do
    if (exec 3<>/dev/tcp/localhost/47443) 2>/dev/null; then
        echo "https://localhost:47443"
        exit 0
    fi
    sleep 0.2
done
echo "The update server did not start; see stubs/run/update-server.log." >&2
exit 1
