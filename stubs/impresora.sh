#!/usr/bin/env bash
# Starts the printer stand-in (stubs/ImpresoraFiscal) on a serial port through socat, runs the
# given command with the serial-line shim (stubs/bin/LineasModem.so) preloaded, then stops the
# stand-in and socat again. With no command it runs until Ctrl-C. What the stand-in prints on
# paper goes to standard error, or to the file named in $PAPEL.
#   bash stubs/impresora.sh /dev/ttyS90 [command ...]
set -u
puerto=${1:?usage: impresora.sh /dev/ttySN [command ...]}
shift
stubs=$(cd "$(dirname "$0")" && pwd)
socat PTY,link="$puerto",raw,echo=0 EXEC:"mono $stubs/ImpresoraFiscal/bin/Debug/net48/ImpresoraFiscal.exe" 2>"${PAPEL:-/dev/stderr}" &
pid=$!
trap 'kill $pid 2>/dev/null; wait $pid 2>/dev/null' EXIT
for _ in $(seq 50); do [ -e "$puerto" ] && break; sleep 0.1; done
if [ $# -gt 0 ]; then
  LD_PRELOAD="$stubs/bin/LineasModem.so" "$@"
else
  wait $pid
fi
