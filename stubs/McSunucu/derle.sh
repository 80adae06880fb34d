#!/usr/bin/env bash
# Builds the Minecraft server stand-in into stubs/McSunucu/McSunucu.jar and copies it into the Bridger
# stand-in's catalog as serverjar/<mc>.jar for each version given (default 1.20.1), so Sunucu Kur finds it.
set -euo pipefail
cd "$(dirname "$0")"
rm -rf sinif && mkdir -p sinif ../katalog/serverjar
javac --release 11 -encoding UTF-8 -d sinif McSunucu.java
jar --create --file McSunucu.jar --main-class McSunucu -C sinif .
rm -rf sinif
for mc in "${@:-1.20.1}"; do cp McSunucu.jar "../katalog/serverjar/$mc.jar"; done
