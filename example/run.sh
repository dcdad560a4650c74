#!/usr/bin/env bash
# Builds the library and the example, starts the stand-in SQL Server on a free port with a fresh database file,
# runs the example against it under mono and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -o /tmp/ums-example -v q -nologo
db=$(mktemp -u /tmp/ums-example-XXXX.db)
exec 3< <(exec setsid dotnet run -c Release --project stubs/SqlServer -- 0 "$db")
server=$!
trap 'kill -- -$server 2>/dev/null; rm -f "$db"' EXIT
while read -r line <&3 && [[ $line != LISTENING* ]]; do :; done
mono /tmp/ums-example/Example.exe "127.0.0.1,${line#LISTENING }" UserManagement/Database/Schema.sql
