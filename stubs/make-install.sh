#!/usr/bin/env bash
# Lays out a player's install folder from a Release build: the launcher, the guard and the apply
# tool with their libraries and .config files, the stand-in game client under both client names,
# and a torvevex.config.json pointing at the stand-in server; beside it, an empty content folder
# for that server.
# Usage: bash stubs/make-install.sh [folder]   (default ./run) -> <folder>/install, <folder>/content
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "${1:-run}"
base=$(cd "${1:-run}" && pwd)
install="$base/install"
mkdir -p "$install" "$base/content/updates" "$base/content/cache"

for project in Torvevex.LauncherApply LanvoVia Torvevex.Launcher stubs/GameClient; do
    dotnet build "$repo/$project" -c Release -nologo -v quiet
done

for part in Torvevex.LauncherApply LanvoVia Torvevex.Launcher; do
    cp "$repo/$part"/bin/Release/net48/*.exe "$repo/$part"/bin/Release/net48/*.dll "$repo/$part"/bin/Release/net48/*.config "$install/"
done

cp "$repo/stubs/GameClient/bin/Release/net48/GameClient.exe" "$install/TorvevexLegendsClient-Standard.exe"
cp "$repo/stubs/GameClient/bin/Release/net48/GameClient.exe" "$install/TorvevexLegendsClient-Stabilized.exe"

cat > "$install/torvevex.config.json" <<'JSON'
{
  "apiBaseUrl": "http://127.0.0.1:5080",
  "launcherBuild": "launcher-1.0.0-dev",
  "guardBuild": "guard-1.0.0-dev"
}
JSON

echo "install folder: $install"
echo "content folder: $base/content"
