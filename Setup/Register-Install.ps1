# Registers an installed ObroFen for this Windows account: a Start-menu shortcut to ObroFen.exe in
# this folder. Setup runs it after the install; any failure exits non-zero.
$ErrorActionPreference = 'Stop'
try {
    $exe = Join-Path $PSScriptRoot 'ObroFen.exe'
    if (-not (Test-Path $exe)) { throw "ObroFen.exe is missing from $PSScriptRoot" }
    $shell = New-Object -ComObject WScript.Shell
    $shortcut = $shell.CreateShortcut((Join-Path ([Environment]::GetFolderPath('Programs')) 'ObroFen.lnk'))
    $shortcut.TargetPath = $exe
    $shortcut.WorkingDirectory = $PSScriptRoot
    $shortcut.Description = 'ObroFen test and tag workspace'
    $icon = Join-Path $PSScriptRoot 'ObroFen.ico'
    if (Test-Path $icon) { $shortcut.IconLocation = $icon }
    $shortcut.Save()
    exit 0
} catch {
    Write-Error $_
    exit 1
}
