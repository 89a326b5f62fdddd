#!/usr/bin/env bash
# Installs what a fresh machine lacks, builds, runs all tests under Xvfb and ends with "N passed, N failed".
cd "$(dirname "$0")"
source ./start.sh
setup || { echo "0 passed, 1 failed"; exit 1; }
log=$(mktemp)
export MONO_IOMAP=all   # read by Mono at start only: backslash paths in the tests
xvfb-run -a dotnet test tests -nologo 2>&1 | tee "$log" | grep -vE ": warning "
line=$(grep -E "(Passed|Failed)! +- Failed: +[0-9]+, Passed: +[0-9]+" "$log" | tail -1)
rm -f "$log"
failed=$(sed -E 's/.*Failed: +([0-9]+),.*/\1/' <<<"$line")
passed=$(sed -E 's/.*Passed: +([0-9]+),.*/\1/' <<<"$line")
[ -n "$line" ] || { passed=0; failed=1; }
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
