#!/bin/sh
# Builds the helper-program stand-ins and lays them where the game looks for them under DATA_PATH (its Application.dataPath).
# Each program goes to a folder under DATA_PATH/StreamingAssets; the game starts it through a small launcher at the exact
# path its code builds. Two of those paths join with backslashes, which on Linux make one file name beside the data folder.
set -e

if [ -z "$1" ]; then
    echo "usage: $0 DATA_PATH" >&2
    exit 1
fi

data=${1%/}
here=$(cd "$(dirname "$0")" && pwd)
dotnet_root=$(dirname "$(readlink -f "$(command -v dotnet)")")
assets="$data/StreamingAssets"

# install PROJECT FOLDER PROGRAM LAUNCHER: publishes PROJECT into FOLDER and writes LAUNCHER, which runs FOLDER/PROGRAM
# in its own process under its own name (the game finds some helpers by process name).
install() {
    mkdir -p "$2"
    dotnet publish "$here/$1/$1.csproj" -c Release -o "$2" --nologo -v quiet
    printf '#!/bin/sh\nexport DOTNET_ROOT="${DOTNET_ROOT:-%s}"\nexec "%s" "$@"\n' "$dotnet_root" "$2/$3" > "$4"
    chmod +x "$4"
}

install WindowsUtility "$assets/Windows Utility" WindowsUtility "$data\\StreamingAssets\\Windows Utility\\WindowsUtility.exe"
install IdleGame "$assets/Idle game" IdleGame "$assets/Idle game/Idle game.exe"
install FileDecryptionProgressBar "$assets/Decryption Progress Bar" FileDecryptionProgressBar \
    "$assets/Decryption Progress Bar/FileDecryptionProgressBar.exe"
install AntivirusPopup "$assets/Desktop4Popup" AntivirusPopup "$assets/Desktop4Popup/Desktop 4 phase 1 dot net.exe"
install DesktopPhase2Window "$assets/Desktop4Popup" DesktopPhase2Window "$assets/Desktop4Popup/DesktopPhase2Window.exe"
install MemoryLoader "$assets/MemoryLoader" MemoryLoader "$data\\StreamingAssets\\MemoryLoader\\MemoryLoader.exe"

# The idle game's worker scripts folder, which the game opens and writes into.
mkdir -p "$assets/Idle game/Idle Game_Data/StreamingAssets/Scripts"
