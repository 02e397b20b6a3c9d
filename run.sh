#!/usr/bin/env bash
# One entry for the whole project under Wine and Xvfb, on this machine:
#   ./run.sh test            builds everything, starts the stand-in release service, runs the tests
#   ./run.sh start [args]    builds, starts the service, installs with the stand-in installer (once)
#                            and starts Launcher/VelveVio.exe with the given arguments
# The service answers as https://updates.example on this machine: a test CA made here is added to the
# system's trust and a hosts-file line points updates.example at 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")"
B=$PWD/build
export WINEDEBUG=-all WINEPREFIX=${WINEPREFIX:-$B/wine} DOTNET_CLI_TELEMETRY_OPTOUT=1 TELTEDOR_BROWSER_LOG=$B/browser.log TELTEDOR_BUILD=Z:${B//\//\\}
# .NET's W^X double mapping of code memory breaks under Wine (Internal CLR error in a finalizer): every .NET process here runs without it.
export DOTNET_EnableWriteXorExecute=0
mode=${1:-start}; shift || true
# Every Wine process of a run shares one display: Wine's desktop keeps the display of the first one.
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s '-screen 0 1280x1024x24' "$0" "$mode" "$@"

build() {
  for v in 2.7.0 2.7.1; do dotnet publish src/VelveVio.csproj -c Release -o "$B/$v" -p:Version=$v -p:IntermediateOutputPath=obj/$v/ -nologo -v q -clp:ErrorsOnly; done
  dotnet publish stubs/Stubs/Stubs.csproj -c Release -o "$B/stubs" -nologo -v q -clp:ErrorsOnly
  python3 stubs/release_service.py prepare "$B"
}
trust() {
  mkdir -p "$B/ca"
  if [ ! -f "$B/ca/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Teltedor Test CA" -keyout "$B/ca/ca.key" -out "$B/ca/ca.crt" \
      -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout "$B/ca/server.key" -out "$B/ca/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:updates.example\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' > "$B/ca/server.ext"
    openssl x509 -req -in "$B/ca/server.csr" -CA "$B/ca/ca.crt" -CAkey "$B/ca/ca.key" -CAcreateserial -days 30 -extfile "$B/ca/server.ext" -out "$B/ca/server.crt" 2>/dev/null
  fi
  cp "$B/ca/ca.crt" /usr/local/share/ca-certificates/teltedor-test-ca.crt && update-ca-certificates >/dev/null 2>&1
  grep -q ' updates.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
}
serve() {
  if ! curl -s -o /dev/null http://127.0.0.1:8791/offer; then
    python3 stubs/release_service.py serve "$B" 2>"$B/release-service.log" & SERVICE=$!
    for _ in $(seq 50); do curl -s -o /dev/null http://127.0.0.1:8791/offer && break; sleep 0.2; done
  fi
}
prefix() {
  # A new prefix skips the Mono and Gecko installers, which nothing here uses.
  [ -f "$WINEPREFIX/system.reg" ] || WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i >/dev/null 2>&1
  # The browser stand-in: Wine's winebrowser hands a URL opened through the shell to this script.
  wine reg add 'HKCU\Software\Wine\WineBrowser' /v Browsers /d "$PWD/stubs/browser.sh" /f >/dev/null 2>&1
  # Wine has no Segoe UI or Microsoft Sans Serif, the window's fonts: the system's Liberation Sans stands in.
  for f in "Segoe UI" "Microsoft Sans Serif"; do wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "$f" /d "Liberation Sans" /f >/dev/null 2>&1; done
}

SERVICE=
trap '[ -z "$SERVICE" ] || kill $SERVICE 2>/dev/null' EXIT
case "$mode" in
  test)
    build; dotnet publish tests/VelveVio.Tests.csproj -c Release -o "$B/tests" -nologo -v q -clp:ErrorsOnly
    # The tests start from a Wine of their own, on this run's display, and leave none behind.
    wineserver -k 2>/dev/null || true; trust; serve; prefix
    # The log goes to a file, not a pipe: a launcher that a failed test leaves running would hold a pipe
    # open. The tests get an hour at most; then Wine is stopped with whatever they left.
    rm -f "$B/summary"; set +e; timeout -k 30 3600 wine "$B/tests/VelveVio.Tests.exe" "$@" -noColor >"$B/tests.log" 2>&1; wineserver -k 2>/dev/null; set -e; cat "$B/tests.log"
    grep -E 'Total: [0-9]+' "$B/tests.log" | tail -1 | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' \
      | { read -r total errors failed skipped || { total=1 errors=0 failed=1 skipped=0; }; echo "$((total-failed-skipped-errors)) passed, $((failed+errors)) failed" | tee "$B/summary"; [ "$((failed+errors))" = 0 ]; } ;;
  start)
    build; trust; serve; prefix
    # The install goes where the launcher looks by default, and is started by its Windows path on C:.
    root="$(wine cmd /c 'echo %LOCALAPPDATA%' 2>/dev/null | tr -d '\r')\Teltedor"
    [ -f "$(winepath -u "$root")/Launcher/VelveVio.exe" ] || wine "$B/release/installers/TeltedorSetup-2.7.0.exe" /VERYSILENT "/DIR=$root"
    wine "$root\Launcher\VelveVio.exe" "$@" ;;
  *) echo "usage: ./run.sh test|start [arguments]" >&2; exit 2 ;;
esac
