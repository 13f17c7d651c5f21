# Stand-in for the studio's setup script: prints a few of the banners a real run prints, then
# makes the runtime the launcher checks for, with this machine's Python in place of a download.
param([string]$ArtifactDirectory)
$ErrorActionPreference = "Stop"

$root = Split-Path (Split-Path $PSScriptRoot)
if ($ArtifactDirectory) {
    if (-not (Test-Path $ArtifactDirectory -PathType Container) -or -not (Get-ChildItem $ArtifactDirectory)) {
        Write-Output "SETUP FAILED: no offline files in $ArtifactDirectory"
        exit 1
    }
    Write-Output "Using offline files from $ArtifactDirectory"
}

foreach ($line in "==> Locating a suitable Python (3.10 - 3.12)", "==> Creating main environment (.venv)",
                  "==> Installing CUDA PyTorch (cu124) into .venv", "Collecting torch", "Successfully installed torch",
                  "==> Installing app dependencies (requirements.txt)", "==> Checking for FFmpeg", "Main runtime imports OK") {
    Write-Output $line
    Start-Sleep -Milliseconds 400
}

$hash = (Get-FileHash (Join-Path $root "release-runtime.json") -Algorithm SHA256).Hash.ToLowerInvariant()
$scripts = Join-Path $root "runtime/$($hash.Substring(0, 16))/main/Scripts"
New-Item -ItemType Directory -Force $scripts | Out-Null
$python = & python3 -c "import sys; print(sys.executable)"
New-Item -ItemType SymbolicLink -Force -Path (Join-Path $scripts "pythonw.exe") -Target $python | Out-Null
Set-Content -Path (Join-Path $root ".runtime-ready") -Value "3:$hash" -NoNewline
exit 0
