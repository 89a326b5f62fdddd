# Stand-in for the Windows-only cmdlets that TelsaNix's scripts call. Each reads and writes JSON files in
# <machine root>/state (the folder beside %SystemRoot%), with the property names the real cmdlets have.
# The cmdlets live in the *.ps1 files beside this one; WinHost.psd1 lists them for autoloading.

function Get-StatePath([string]$Name) { Join-Path (Join-Path $env:SystemRoot '..') (Join-Path 'state' $Name) }

function Read-State([string]$Name) {
    $p = Get-StatePath $Name
    if (Test-Path -LiteralPath $p) { @(Get-Content -LiteralPath $p -Raw | ConvertFrom-Json) } else { @() }
}

function Write-State([string]$Name, $Items) {
    $p = Get-StatePath $Name
    New-Item -ItemType Directory -Force -Path (Split-Path $p) | Out-Null
    ConvertTo-Json -InputObject @($Items | Where-Object { $null -ne $_ }) -Depth 5 | Set-Content -LiteralPath $p
}

Get-ChildItem -Path $PSScriptRoot -Filter *.ps1 | ForEach-Object { . $_.FullName }
