#!/bin/bash
# Runs a fresh copy of the built launcher under Mono from stubs/ for each case; ends with "N passed, N failed".
cd "$(dirname "$0")/.." || exit 1
passed=0 failed=0
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT

# Lays out a fresh app folder with the exe and the stand-in helper, and a fresh LOCALAPPDATA.
setup() {
  app=$tmp/$1; mkdir -p "$app" "$tmp/$1-data"; export LOCALAPPDATA=$tmp/$1-data
  cp bin/WebsiteLauncher.exe stubs/open-workbench.ps1 "$app/"
}
log() { cat "$LOCALAPPDATA/QuaveTroWebsiteConnector/website-launcher-native.log"; }
run() ( cd stubs && exec timeout 50 mono "$app/WebsiteLauncher.exe" )
launch() { out=$(run); code=$?; }
# Launches expecting the error dialog and closes it; dialog is yes only where xdotool found it.
launch_refused() {
  run >/dev/null & local pid=$!
  timeout 30 xdotool search --sync --name Workbench key --window %1 Return 2>/dev/null && dialog=yes || dialog=no
  wait $pid; code=$?
}
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
refused() { expected=$2; check "$1" '[ $dialog = yes ] && [ $code = 1 ] && log | grep -q "failed: $expected"'; }

# Opening: the pointer's root, trimmed and with a space, against the exe's own folder; the trace.
setup pointer; mkdir "$tmp/work bench"; printf '  %s \r\n' "$tmp/work bench" > "$app/workbench-root.txt"
launch
check "pointer root opened" '[ $code = 0 ] && [ "$out" = "opening workbench at $tmp/work bench" ]'
check "launch traced" '[ "$(log | cut -d" " -f3- | tr "\n" ,)" = invoked,helper-started,helper-exit=0, ]'
setup own; launch
check "own folder opened" '[ $code = 0 ] && [ "$out" = "opening workbench at $app/" ]'
setup unlogged; export LOCALAPPDATA=$tmp/unlogged/WebsiteLauncher.exe; launch
check "unwritable log does not stop a launch" '[ $code = 0 ] && [ "$out" = "opening workbench at $app/" ]'

# A broken installation is refused.
setup relative; echo relative/root > "$app/workbench-root.txt"; launch_refused
refused "relative root refused" "Invalid workbench installation path."
setup noroot; echo "$tmp/none" > "$app/workbench-root.txt"; launch_refused
refused "missing root refused" "Run the website connection setup again."
setup nohelper; rm "$app/open-workbench.ps1"; launch_refused
refused "missing helper refused" "Run the website connection setup again."

# A failed helper is reported with its standard error cut at 4000 characters, or the fixed text.
setup stderr; echo "[Console]::Error.Write('e' * 70000); exit 3" > "$app/open-workbench.ps1"; launch_refused
refused "standard error past the pipe buffer cut" "e\{4000\}$"
setup silent; echo "exit 2" > "$app/open-workbench.ps1"; launch_refused
refused "fixed text without standard error" "The workbench launcher failed."

echo "$passed passed, $failed failed"
[ $failed = 0 ]
