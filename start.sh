#!/usr/bin/env bash
# Builds Print2PDF and serves it at http://localhost/ConvertingFile.aspx until Ctrl+C:
# the worker stand-in, the web service's ASP.NET host, the page's ASP.NET host and nginx.
cd "$(dirname "$0")" || exit 1
set -e
dotnet build -nologo -v q Print2PDF_WebApp/src/Print2PDF_WebApp.csproj
dotnet build -nologo -v q Print2PDF/src/Print2PDF.csproj
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/libkernel32.so stubs/kernel32.c $(pkg-config --cflags --libs monosgen-2)
mcs -r:Mono.Posix -out:stubs/bin/Print2PDF_Worker.exe stubs/Print2PDF_Worker.cs
set +e
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
mono stubs/bin/Print2PDF_Worker.exe stubs/profiles.txt &
# The service's paths hold backslashes, which MONO_IOMAP maps; the page's debug log is a file
# named C:\Print602.log, which it would not find under MONO_IOMAP, so the page gets a host of its own.
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/bin/libkernel32.so" fastcgi-mono-server4 --applications=/print2pdf_service:Print2PDF/src --socket=tcp:127.0.0.1:9001 &
fastcgi-mono-server4 --applications=/:Print2PDF_WebApp/src --socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c "$PWD/nginx.conf" -g 'daemon off;' &
wait
