# Installs a staged update. ConnectorUpdater.Prepare copies this script into the staging folder
# beside package.zip and release.json; Launch waits for the file "ready". The script then waits
# for the old connector to end, checks the package's SHA-256, unpacks it over the program folder,
# starts the program again and logs each step to Updates\Update-Protokoll.txt in the data folder.
$ErrorActionPreference = 'Stop'
$dir = $PSScriptRoot
$log = Join-Path (Split-Path $dir -Parent) 'Update-Protokoll.txt'
function Write-Log($text) { Add-Content -Path $log -Value ((Get-Date -Format s) + ' ' + $text) -Encoding UTF8 }
try {
  $release = Get-Content -Raw -Path (Join-Path $dir 'release.json') | ConvertFrom-Json
  $package = Join-Path $dir 'package.zip'
  $program = Split-Path -Parent (Get-Process -Id $release.parent_pid).Path
  New-Item -ItemType File -Path (Join-Path $dir 'ready') -Force | Out-Null
  Write-Log "Update $($release.version): warte auf Ende des Connectors ($($release.parent_pid))."
  Wait-Process -Id $release.parent_pid -ErrorAction SilentlyContinue
  if ((Get-FileHash -Algorithm SHA256 -Path $package).Hash.ToLowerInvariant() -ne $release.sha256) { throw 'Prüfsumme stimmt nicht.' }
  Add-Type -AssemblyName System.IO.Compression.FileSystem
  $zip = [System.IO.Compression.ZipFile]::OpenRead($package)
  try {
    foreach ($entry in $zip.Entries) {
      $target = [System.IO.Path]::GetFullPath((Join-Path $program $entry.FullName))
      if (-not $target.StartsWith($program, [StringComparison]::OrdinalIgnoreCase)) { throw "Ungültiger Pfad: $($entry.FullName)" }
      if ($entry.Name -eq '') { New-Item -ItemType Directory -Path $target -Force | Out-Null; continue }
      New-Item -ItemType Directory -Path (Split-Path $target -Parent) -Force | Out-Null
      [System.IO.Compression.ZipFileExtensions]::ExtractToFile($entry, $target, $true)
    }
  } finally { $zip.Dispose() }
  Write-Log "Update $($release.version) installiert."
  Start-Process -FilePath (Join-Path $program 'Alritra-Connector.exe')
} catch { Write-Log "Update fehlgeschlagen: $_" ; exit 1 }
