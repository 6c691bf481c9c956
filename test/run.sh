#!/usr/bin/env bash
# Builds Updater and runs it as a user would, against the stand-ins in stubs/, each run in a TMPDIR of its own.
# Ends with "N passed, N failed" and exits non-zero on a failure.
cd "$(dirname "$0")/.." || exit 1
dotnet build -nologo -v q src/Updater/Updater.csproj > /dev/null || { echo "build failed"; exit 1; }
work=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2> /dev/null; wait; rm -rf "$work"' EXIT
port=$((20000 + RANDOM % 20000))
python3 stubs/gib-server.py $port "$work/www" & pids+=($!)
for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2> /dev/null && break; sleep 0.2; done
served="$work/www/EFaturaWebSocketWin"
export PATH="$PWD/stubs:$PATH"
code='{AAB9C5CC-17D2-4E87-8318-7A7ACECA4A2E}'
passed=0 failed=0

update()  # NAME FILE [installed]: runs Updater on the served FILE
{
    export TMPDIR="$work/$1"
    mkdir -p "$TMPDIR/msi-products"
    [ -z "$3" ] || touch "$TMPDIR/msi-products/$code"
    mono src/Updater/bin/Debug/net48/Updater.exe "http://127.0.0.1:$port/EFaturaWebSocketWin/$2" > "$TMPDIR/out"
    log="$TMPDIR/GibEImzaUpdater.log"
}

check()  # NAME CONDITION
{
    if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

package()  # FILE ENTRY: a package of one entry of random bytes, over 100 KB
{
    python3 -c 'import os, sys, zipfile; zipfile.ZipFile(sys.argv[1], "w").writestr(sys.argv[2], os.urandom(200 * 1024))' "$served/$1" "$2"
}

cp /bin/sleep "$work/WebSocketSigner"
"$work/WebSocketSigner" 600 & a=$!
"$work/WebSocketSigner" 600 & b=$!
pids+=($a $b)
update whole GibeImzaAraciKurulum.zip installed
for i in $(seq 50); do [ -f "$TMPDIR/msi-products/$code" ] && break; sleep 0.2; done
check "whole update" '! ps -o stat= -p $a,$b | grep -qv Z &&
    grep -q "Uninstall ExitCode: 0" "$log" &&
    [ -f "$TMPDIR/GibEImzaUpdate/GİB e-İmza Aracı/Gib E-İmza Aracı Kurulum.msi" ] &&
    [ -f "$TMPDIR/msi-products/$code" ] &&
    tail -n 1 "$log" | grep -qE "^[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9:]{8} - Updater işlemi tamamlandı.$" &&
    grep -q "Updater işlemi tamamlandı." "$TMPDIR/out"'

update not-installed GibeImzaAraciKurulum.zip
check "product not installed" 'grep -q "HATA: .*Uninstall başarısız" "$log" && ! grep -q "setup.exe başlatıldı" "$log"'

update not-found missing.zip installed
check "download answered 404" 'grep -q "HATA: .*404" "$log" && [ -f "$TMPDIR/msi-products/$code" ]'
head -c 50000 /dev/urandom > "$served/small.zip"
update small small.zip installed
check "download under 100 KB" 'grep -q "HATA: .*İndirilen dosya geçersiz veya çok küçük." "$log" && [ -f "$TMPDIR/msi-products/$code" ]'

package no-msi.zip "GİB e-İmza Aracı/Kurulum (setup).exe"
update no-msi no-msi.zip installed
check "package without its MSI" 'grep -q "HATA: .*MSI dosyası bulunamadı." "$log" && [ -f "$TMPDIR/msi-products/$code" ]'
package no-setup.zip "GİB e-İmza Aracı/GibeImzaAraciKurulum.msi"
update no-setup no-setup.zip installed
check "package without its setup" 'grep -q "HATA: .*Kurulum (setup).exe bulunamadı." "$log" && [ -f "$TMPDIR/msi-products/$code" ]'

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
