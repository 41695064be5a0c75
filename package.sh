#!/usr/bin/env bash
# The package step: lays out the package folder that users unpack and start.
#   MemoLex.exe (the launcher), MemoLex.dll (the package library), Uninstall.exe,
#   app/ (the WPF app for Windows x64 with its data/) and app/package.json (every file with its SHA-256).
# Usage: ./package.sh [folder]   (default: package/)
set -euo pipefail
cd "$(dirname "$0")"
out=$(realpath -m "${1:-package}")
rm -rf "$out"
build=$(mktemp -d)
trap 'rm -rf "$build"' EXIT
dotnet build MemoLex.Entry/Launcher/MemoLex.Launcher.csproj -c Release -o "$build/launcher" -nologo -v q
dotnet build MemoLex.Entry/Uninstall/Uninstall.csproj -c Release -o "$build/uninstall" -nologo -v q
dotnet publish MemoLex/MemoLex.csproj -c Release -r win-x64 --self-contained false -o "$out/app" -nologo -v q
# Two assemblies cannot both be named MemoLex: the launcher is built as MemoLex.Launcher and renamed here.
cp "$build/launcher/MemoLex.Launcher.exe" "$out/MemoLex.exe"
cp "$build/launcher/MemoLex.Launcher.exe.config" "$out/MemoLex.exe.config"
cp "$build/uninstall/MemoLex.dll" "$build/uninstall/Uninstall.exe" "$build/uninstall/Uninstall.exe.config" "$out/"
find "$out" -name '*.pdb' -delete
cd "$out"
{
  printf '{"Schema":1,"ProductId":"MemoLex.Desktop.9A25DBAA-234C-48EA-96DC-1DE36D9872F7","Version":"2.4.0","Files":['
  find . -type f ! -path ./app/package.json | sed 's|^\./||' | LC_ALL=C sort | while read -r file; do
    printf '%s{"Path":"%s","Sha256":"%s"}' "${sep:-}" "$file" "$(sha256sum "$file" | cut -c1-64)"
    sep=,
  done
  printf ']}\n'
} > "$build/package.json"
mv "$build/package.json" app/package.json
echo "package: $out"
