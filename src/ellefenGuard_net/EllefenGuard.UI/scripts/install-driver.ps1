# Installiert den EllefenGuard-Minifilter (driver\EllefenGuard.inf, separat gebaut) und laedt ihn.
$log = 'C:\ProgramData\EllefenGuard\install-driver.log'
New-Item -ItemType Directory -Force -Path (Split-Path $log) | Out-Null
Start-Transcript -Path $log -Append | Out-Null
$inf = Join-Path (Split-Path $PSScriptRoot) 'driver\EllefenGuard.inf'
pnputil /add-driver "$inf" /install
if ($LASTEXITCODE -ne 0) { Write-Output "pnputil fehlgeschlagen (exit $LASTEXITCODE)"; Stop-Transcript | Out-Null; exit 1 }
fltmc load EllefenGuard
if ($LASTEXITCODE -ne 0) { Write-Output "fltmc load fehlgeschlagen (exit $LASTEXITCODE)"; Stop-Transcript | Out-Null; exit 1 }
Write-Output 'Treiber installiert und geladen.'
Stop-Transcript | Out-Null
