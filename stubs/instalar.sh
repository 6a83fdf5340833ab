#!/usr/bin/env bash
# SUSTITUTO del instalador de Credicont: arma aquí la carpeta que lee el programa,
# <raíz> = LocalApplicationData/Credicont (bajo Mono: $XDG_DATA_HOME/Credicont o ~/.local/share/Credicont),
# con node/node.exe apuntando al node de esta máquina y app/ copiada de stubs/app.
set -e
raiz="${XDG_DATA_HOME:-$HOME/.local/share}/Credicont"
mkdir -p "$raiz/node"
ln -sf "$(command -v node)" "$raiz/node/node.exe"
rm -rf "$raiz/app"
cp -r "$(dirname "$0")/app" "$raiz/app"
