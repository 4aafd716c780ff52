#!/usr/bin/env bash
# Starts PostgreSQL and the role mem (./db.sh --role-only), builds and runs the tests; each test
# class makes a database of its own from the schema files. Ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
./db.sh --role-only || exit 1
out=$(mktemp)
dotnet test tests 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
line=$(grep -E '(Passed|Failed)! +- Failed:' "$out" | tail -n 1)
passed=$(sed -nE 's/.*Passed: *([0-9]+),.*/\1/p' <<<"$line")
failed=$(sed -nE 's/.*Failed: *([0-9]+),.*/\1/p' <<<"$line")
rm -f "$out"
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$rc"
