#!/usr/bin/env bash
# Builds every project of Jallavan.sln and runs the tests against the local test PostgreSQL.
set -euo pipefail
cd "$(dirname "$0")"
unset JallavanOut  # the default obj/, bin/ and out/launcher/ that the README names
. scripts/test-db.sh
dotnet build Jallavan.sln -nologo -v:q
dotnet test tests/Jallavan.Tests/Jallavan.Tests.csproj --no-build -nologo
