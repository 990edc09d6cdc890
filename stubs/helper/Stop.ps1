# Stand-in for the helper's stop script: stops server.mjs and the website connector remote.mjs.
$ErrorActionPreference = 'Stop'
foreach ($name in 'server.json', 'remote-state.json') {
  $file = Join-Path $PSScriptRoot ".runtime/$name"
  if (Test-Path -LiteralPath $file) {
    $process = Get-Process -Id (Get-Content -LiteralPath $file -Raw | ConvertFrom-Json).pid -ErrorAction SilentlyContinue | Where-Object ProcessName -eq 'node'
    if ($process) { Stop-Process -InputObject $process; $process.WaitForExit(10000) | Out-Null }
  }
}
