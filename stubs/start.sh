#!/usr/bin/env bash
# Starts the stand-ins in the background (again, if they run already):
# - the download server: python3 -m http.server on 127.0.0.1:8765 over stubs/out/www, which is
#   laid anew each time with placeholder Function Pack MSIs, a placeholder dongle driver and the
#   sample package crm/ect/crm.zip zipped from stubs/sample (plus an entry named ../outside.txt);
# - the SQL Server stand-in (sqlserver.py) on 127.0.0.1:14330, keeping its databases in stubs/out/sql.
# The ports are those of src/App.config.
set -e
cd "$(dirname "$0")"
out=$PWD/out
www=$out/www
mkdir -p "$out"
for pidfile in "$out"/*.pid; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
done

rm -rf "$www"
pack=$www/dbserver/SQL2008R2FunctionPack
mkdir -p "$pack/x86" "$pack/x64" "$www/driver" "$www/crm/ect"
echo "placeholder MSI" > "$pack/msxml6_x86.msi"
for n in 86 64; do
    for msi in sqlncli SQLSysClrTypes SharedManagementObjects; do
        echo "placeholder MSI" > "$pack/x$n/${msi}_x$n.msi"
    done
done
echo "placeholder dongle driver installer" > "$www/driver/DogDriver.exe"
python3 - sample "$www/crm/ect/crm.zip" <<'PY'
import os, sys, zipfile
with zipfile.ZipFile(sys.argv[2], 'w', zipfile.ZIP_DEFLATED) as z:
    for folder, _, names in sorted(os.walk(sys.argv[1])):
        for name in sorted(names):
            path = os.path.join(folder, name)
            z.write(path, os.path.relpath(path, sys.argv[1]))
    z.writestr('../outside.txt', 'an entry that points outside the install path\n')
PY

nohup python3 -m http.server --bind 127.0.0.1 --directory "$www" 8765 > "$out/http.log" 2>&1 &
echo $! > "$out/http.pid"
nohup python3 sqlserver.py serve 14330 "$out/sql" > "$out/sql.log" 2>&1 &
echo $! > "$out/sql.pid"
for port in 8765 14330; do
    for i in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.2
    done
done
