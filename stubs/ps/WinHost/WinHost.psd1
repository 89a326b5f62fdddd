# Stand-in module for the Windows-only cmdlets TelsaNix calls, over <machine root>/state (see WinHost.psm1).
@{
    RootModule        = 'WinHost.psm1'
    ModuleVersion     = '1.0'
    GUID              = '3f0c5a52-8d1e-4a47-9a8e-6b1f2d7c9e10'
    FunctionsToExport = @('Get-CimInstance', 'Remove-CimInstance', 'Get-WindowsDriver',
        'Get-AppxPackage', 'Get-AppxProvisionedPackage', 'Remove-AppxPackage', 'Remove-AppxProvisionedPackage')
}
