# Settings shared by test.sh and start.sh; each may be set beforehand to override it.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export CYVIVIA_DB="${CYVIVIA_DB:-cyvivia}"                       # PostgreSQL database (fresh on each setup)
export CYVIVIA_DB_PORT="${CYVIVIA_DB_PORT:-5432}"
export CYVIVIA_RUN="${CYVIVIA_RUN:-$ROOT/.run}"                   # run-time files: registry, logs, install folder
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$CYVIVIA_RUN/registry}"   # the Windows registry the code reads
export MONO_IOMAP=all
export CYVIVIA_CONNECTION="Host=127.0.0.1;Port=$CYVIVIA_DB_PORT;Database=$CYVIVIA_DB;Username=cyvivia;Password=cyvivia"
# Runs C# statements that write the registry; Mono's csharp now and then aborts at exit, so retry.
reg_set() { for _ in 1 2 3 4 5; do csharp -e "$1" >/dev/null 2>&1 && return 0; sleep 1; done; csharp -e "$1"; }
