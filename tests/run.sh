#!/usr/bin/env bash
# Builds OnlineSetup.exe and runs each job as a user does, under Xvfb where there is no display.
set -u
cd "$(dirname "$0")/.."
export LC_ALL=C.UTF-8 # xwininfo prints the window title's UTF-8 only under a UTF-8 locale
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
dotnet build -c Release -nologo -v q >/dev/null || { echo "FAIL build"; echo "0 passed, 1 failed"; exit 1; }
EXE=bin/Release/net48/OnlineSetup.exe OUT=tests/out passed=0 failed=0
rm -rf "$OUT"; mkdir -p "$OUT"
check() { if "$@"; then echo "PASS $1"; passed=$((passed+1)); else echo "FAIL $1"; failed=$((failed+1)); fi; }
poll() { for _ in $(seq 60); do eval "$1" && return 0; sleep 0.5; done; return 1; }
shown() { xwininfo -root -tree | grep -qF "\"$1\""; }
# Clicks the centre of the X window named after a control's Text: "WxH+x+y  +X+Y" on its line.
click() { set -- $(xwininfo -root -tree | grep -F "\"$1\":" | sed -E 's/.* ([0-9]+)x([0-9]+)[-+][0-9]+[-+][0-9]+ +\+(-?[0-9]+)\+(-?[0-9]+)$/\1 \2 \3 \4/'); xdotool mousemove $(($3+$1/2)) $(($4+$2/2)) click 1; }

self_test() { mono "$EXE" --self-test "$OUT/self" && [ "$(grep -c '^PASS ' "$OUT/self/results.txt")" = 22 ] && ! grep -qv '^PASS ' "$OUT/self/results.txt"; }
verify_local_download() { head -c 4096 /dev/urandom > "$OUT/made.bin"; mono "$EXE" --verify-local-download "$OUT/made.bin" "$OUT/verify"; [ $? = 1 ] && [ "$(cat "$OUT/verify/results.txt")" = "FAIL InvalidDataException" ]; }
audit_ui() { mono "$EXE" --audit-ui "$OUT/audit" && [ "$(ls "$OUT"/audit/*.png | wc -l)" = 30 ] && [ "$(grep -c '^PASS ' "$OUT/audit/results.txt")" = 30 ]; }
bad_arguments() { mono "$EXE" --unknown; [ $? = 2 ] || return 1; mono "$EXE" --self-test; [ $? = 2 ]; }
window() {
  mono "$EXE" & local pid=$!
  poll 'xwininfo -root -tree | grep -q "· Installer online\""' && poll 'shown "Unduh dan lanjutkan"' && click "Unduh dan lanjutkan" \
    && poll 'shown "Memerlukan Windows 10 versi 2004+ atau Windows 11 x64."' && click Tutup && poll "! kill -0 $pid 2>/dev/null"
  if kill -0 $pid 2>/dev/null; then kill $pid; wait $pid; return 1; fi
  wait $pid
}
check self_test; check verify_local_download; check audit_ui; check bad_arguments; check window
echo "$passed passed, $failed failed"
[ $failed = 0 ]
