#!/usr/bin/env bash
# Builds the solution and runs every test. Starts the loopback test servers first
# (scripts/test-servers.sh, once it exists) and stops them at the end.
set -u
cd "$(dirname "$0")/.."
results="${RALTELIO_TEST_RESULTS:-$PWD/TestResults}"
rm -rf "$results"
if [ -x scripts/test-servers.sh ]; then
  export RALTELIO_TEST_STATE="${RALTELIO_TEST_STATE:-/tmp/raltelio-test-servers/state.json}"
  scripts/test-servers.sh start || exit 1
  trap 'scripts/test-servers.sh stop' EXIT
fi
dotnet test RalteLio.slnx --logger "trx;LogFilePrefix=results" --results-directory "$results" "$@"
