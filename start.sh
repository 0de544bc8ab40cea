#!/bin/bash
# Startet ValbeNia.scr unter Mono mit den Stand-ins aus stubs/ auf dem aktuellen DISPLAY:
#   bash start.sh /s [/sw] | /p [hwnd] | /c     (--bauen: nur bauen und run/ anlegen)
# Baut, was fehlt oder älter ist als die Quellen, legt run/ an und startet den Dienst-Stand-in.
set -e
cd "$(dirname "$0")"
R=$PWD/run
if [ ! -f "$R/ValbeNia.scr" ] || [ -n "$(find src stubs -newer "$R/ValbeNia.scr" -type f -not -path '*/obj/*' -not -path '*/bin/*')" ]; then
  dotnet build -nologo -v q src/ValbeNia.csproj >&2
  dotnet build -nologo -v q stubs/WebView2/WinForms/Microsoft.Web.WebView2.WinForms.csproj >&2
  rm -rf "$R" && mkdir -p "$R"
  gcc -shared -fPIC -o "$R/libwindows.so" stubs/windows.c -lX11
  cp stubs/ValbeNia.scr.config stubs/WebView2/WinForms/bin/Debug/net48/Microsoft.Web.WebView2.*.dll "$R/"
  echo "Stand-in: the WebView2 loader is only loaded on Windows." > "$R/WebView2Loader.dll"
  cp -r src/web "$R/web"
  cp src/bin/Debug/net48/ValbeNia.scr "$R/"
fi
[ "$1" = --bauen ] && exit 0
export PATH=$PWD/stubs/bin:$PATH
(exec 3<>/dev/tcp/127.0.0.1/8740) 2>/dev/null || { python3 stubs/dienste.py 8740 2>/dev/null & sleep 1; }
if [ "$1" = /p ] && [ -z "$2" ]; then
  # Das kleine Vorschaufenster der Systemsteuerung: ein 152×112-Fenster, dessen Nummer folgt.
  xlogo -geometry 152x112 & sleep 1
  set -- /p $(( $(xwininfo -name xlogo | awk '/Window id/ {print $4}') ))
fi
exec mono "$R/ValbeNia.scr" "$@"
