#!/usr/bin/env bash
# Builds and runs all tests against a fresh database: see README.
set -euo pipefail
cd "$(dirname "$0")"
source db/env.sh
db/setup.sh
dotnet test CyviVia.sln "$@"
