#!/usr/bin/env bash
# Builds everything and starts the bridge app under Mono, with what it needs beside it: the OCR
# libraries and data from Debian, the web app stand-in (unless one already answers at
# DALDARIX_WEBAPP_URL) and an X display (Xvfb on :99 when DISPLAY is unset).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
url=${DALDARIX_WEBAPP_URL:-http://127.0.0.1:5080}
dotnet build "$here/DaldaRix.sln" -nologo -v q
out=$here/DaldaRix/bin/Debug/net48

# Tesseract's loader looks for its Windows library names in x64/ beside the exe.
for lib in /usr/lib/x86_64-linux-gnu /usr/lib/aarch64-linux-gnu; do
  [ -e "$lib/liblept.so.5" ] || continue
  ln -sf "$lib/liblept.so.5" "$out/x64/libleptonica-1.82.0.so"
  ln -sf "$lib/libtesseract.so.5" "$out/x64/libtesseract50.so"
done
mkdir -p "$out/tessdata"
for lang in eng fra; do ln -sf "$(ls /usr/share/tesseract-ocr/*/tessdata/$lang.traineddata | head -n 1)" "$out/tessdata/"; done

if ! curl -fs -o /dev/null "$url/live-copilot"; then
  dotnet run --project "$here/stubs/WebApp" --no-build -- --urls "$url" --pairing "$here" &
  for _ in $(seq 60); do curl -fs -o /dev/null "$url/live-copilot" && break; sleep 0.5; done
fi

if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1920x1080x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
fi
exec mono "$out/DaldaRix.exe"
