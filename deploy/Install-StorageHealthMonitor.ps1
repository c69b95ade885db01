# Installs Storage Health Monitor on this computer, as administrator (the Deployment tab of the
# Business settings): copies the app to Program Files, activates it, imports the settings and
# installs the background agent. The passphrase comes from $env:SHM_CONFIG_PASSPHRASE.
param([Parameter(Mandatory = $true)] [string] $LicenseKey, [Parameter(Mandatory = $true)] [string] $ConfigFile)
$ErrorActionPreference = 'Stop'

# The app is the folder with StorageHealthMonitor.exe: this script's folder or one beside it.
$app = Get-ChildItem (Split-Path $PSScriptRoot) -Filter StorageHealthMonitor.exe -Recurse -Depth 1 | Select-Object -First 1
if (-not $app) { throw "StorageHealthMonitor.exe isn't in this script's folder or one beside it." }
$config = (Resolve-Path $ConfigFile).Path
$target = Join-Path $env:ProgramFiles 'Storage Health Monitor'
New-Item -ItemType Directory -Force $target | Out-Null
Copy-Item (Join-Path $app.DirectoryName '*') $target -Recurse -Force
$exe = Join-Path $target 'StorageHealthMonitor.exe'

# Each step prints the program's own message; the first that fails ends the script with its exit code.
foreach ($step in @('/activate', $LicenseKey), @('/import-config', $config), @('/install-agent')) {
    & $exe $step | Out-Host
    if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
}
