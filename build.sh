#!/usr/bin/env bash
# Installs what is missing (Debian packages, npm packages; NuGet comes with the build), builds the
# site and its stand-ins into src/bin/, and with "test" also runs the tests.
set -eu
ROOT=$(cd "$(dirname "$0")" && pwd)
cd "$ROOT"
PKGS="mono-complete mono-fastcgi-server4 nginx-light libgdiplus libmono-system-web-mvc3.0-cil
 libmono-system-web-razor2.0-cil libmono-system-web-webpages2.0-cil libmono-system-web-webpages-razor2.0-cil
 libmono-system-web-http4.0-cil libmono-system-web-http-webhost4.0-cil libmono-system-net-http-formatting4.0-cil
 libmono-microsoft-web-infrastructure1.0-cil"
if ! dpkg -s $PKGS >/dev/null 2>&1; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $PKGS
fi
npm install --no-audit --no-fund --silent
mkdir -p src/Scripts/vendor
cp node_modules/jquery/dist/jquery.js node_modules/signalr/jquery.signalR.js src/Scripts/vendor/
dotnet build VisualCronWebClient.slnx -nologo -v q
if [ "${1:-}" = test ]; then
    dotnet test tests/VisualCronWebClient.Tests/VisualCronWebClient.Tests.csproj --no-build -nologo
fi
