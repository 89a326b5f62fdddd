# Get-AppxPackage, Get-AppxProvisionedPackage, Remove-AppxPackage, Remove-AppxProvisionedPackage over
# state/AppxPackage.json (Name, PackageFullName, Version, Publisher, InstallLocation, NonRemovable, ...) and
# state/AppxProvisionedPackage.json (DisplayName, PackageName, Version, ...). The host has one user, so
# -AllUsers changes nothing.

function Get-AppxPackage { param([switch]$AllUsers) Read-State AppxPackage.json }

function Get-AppxProvisionedPackage { param([switch]$Online) Read-State AppxProvisionedPackage.json }

# A package marked NonRemovable refuses as Windows does (0x80073CFA).
function Remove-AppxPackage {
    param([Parameter(Mandatory, Position = 0)][string]$Package, [switch]$AllUsers)
    $all = Read-State AppxPackage.json
    $p = $all | Where-Object PackageFullName -eq $Package
    if (-not $p) { Write-Error "Package $Package was not found."; return }
    if ($p.NonRemovable) { Write-Error "Removal failed. HRESULT: 0x80073CFA, package $Package is part of Windows and cannot be removed."; return }
    Write-State AppxPackage.json @($all | Where-Object PackageFullName -ne $Package)
}

function Remove-AppxProvisionedPackage {
    param([switch]$Online, [Parameter(Mandatory)][string]$PackageName)
    Write-State AppxProvisionedPackage.json @(Read-State AppxProvisionedPackage.json | Where-Object PackageName -ne $PackageName)
}
