#!/bin/sh
# Stand-in for the maker's installer: the update package the stand-in update server (standin.py, /update/)
# serves. The program's UpdateService downloads it to <data>/updates, checks its SHA-256 against the signed
# release index and starts it with:
#   setup.sh --run <path of the program> --wait <pid of the running program> [argument for the new start]
# It waits for the running program to exit, "installs" (this plain stand-in has no files to put in place, it
# only needs the program's folder writable), then starts the program again with --updated, or with
# --update-failed <reason> when it cannot install, followed by the passed argument (e.g. --minimized).
prog="" pid="" pass=""
while [ $# -gt 0 ]; do
    case "$1" in
        --run) prog="$2"; shift 2 ;;
        --wait) pid="$2"; shift 2 ;;
        *) pass="$pass $1"; shift ;;
    esac
done
[ -f "$prog" ] || { echo "setup.sh: no program to start: $prog" >&2; exit 1; }

i=0
while [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && [ $i -lt 600 ]; do sleep 0.1; i=$((i + 1)); done

if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then
    result="--update-failed"; reason="программа не закрылась за 60 секунд"
elif [ ! -w "$(dirname "$prog")" ]; then
    result="--update-failed"; reason="нет доступа на запись в папку программы"
else
    result="--updated"; reason=""
fi

# A .NET program runs under Mono here; on Windows it would start by itself.
run=""
case "$prog" in *.exe) command -v mono >/dev/null 2>&1 && run="mono" ;; esac
cd "$(dirname "$prog")" || exit 1
if [ -n "$reason" ]; then
    exec $run "$prog" "$result" "$reason" $pass
fi
exec $run "$prog" "$result" $pass
