# Stand-in for the helper's start script: starts server.mjs in the background, unless it already
# answers, and returns once it answers. Its output goes to .runtime logs, not to this script's.
param([switch]$NoBrowser)
$ErrorActionPreference = 'Stop'
$config = Get-Content -LiteralPath (Join-Path $PSScriptRoot 'config.json') -Raw | ConvertFrom-Json
$runtime = New-Item -ItemType Directory -Force -Path (Join-Path $PSScriptRoot '.runtime')
function Test-Helper {
  try { Invoke-WebRequest "http://127.0.0.1:$($config.port)/api/status" -SkipHttpErrorCheck -TimeoutSec 2 | Out-Null; $true } catch { $false }
}
if (-not (Test-Helper)) {
  Start-Process -FilePath node -ArgumentList ('"' + (Join-Path $PSScriptRoot 'server.mjs') + '"') -WorkingDirectory $PSScriptRoot `
    -RedirectStandardOutput (Join-Path $runtime 'server.log') -RedirectStandardError (Join-Path $runtime 'server-error.log')
  for ($try = 0; -not (Test-Helper); $try++) {
    if ($try -ge 100) { throw 'The helper did not start. See .runtime/server-error.log.' }
    Start-Sleep -Milliseconds 100
  }
}
