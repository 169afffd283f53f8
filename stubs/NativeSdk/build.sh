#!/bin/sh
# Builds the native SDK stand-in into stubs/run/native (NativeSdk:ReleaseFolderPath of the local settings).
# Needs gcc and Debian libminizip-dev.
set -e
cd "$(dirname "$0")"
mkdir -p ../run/native
gcc -shared -fPIC -O2 -Wall -o ../run/native/libl7x_api.so l7x_api.c
gcc -shared -fPIC -O2 -Wall -o ../run/native/libl7x_api_core.so l7x_api_core.c -lminizip
