# Stand-in for the helper's website start script: starts the helper as Start.ps1 does, then the
# website connector remote.mjs, unless it runs already, and returns once it has written its state.
param([switch]$NoBrowser)
$ErrorActionPreference = 'Stop'
& (Join-Path $PSScriptRoot 'Start.ps1') -NoBrowser
$runtime = Join-Path $PSScriptRoot '.runtime'
$state = Join-Path $runtime 'remote-state.json'
function Get-Connector {
  if (Test-Path -LiteralPath $state) { Get-Process -Id (Get-Content -LiteralPath $state -Raw | ConvertFrom-Json).pid -ErrorAction SilentlyContinue | Where-Object ProcessName -eq 'node' }
}
if (-not (Get-Connector)) {
  $connector = Start-Process -PassThru -FilePath node -ArgumentList ('"' + (Join-Path $PSScriptRoot 'remote.mjs') + '"') -WorkingDirectory $PSScriptRoot `
    -RedirectStandardOutput (Join-Path $runtime 'remote.log') -RedirectStandardError (Join-Path $runtime 'remote-error.log')
  for ($try = 0; (Get-Connector).Id -ne $connector.Id; $try++) {
    if ($try -ge 100) { throw 'The website connector did not start. See .runtime/remote-error.log.' }
    Start-Sleep -Milliseconds 100
  }
}
