# Get-WindowsDriver -Online over state/WindowsDriver.json: the third-party packages of the DriverStore, each with
# Driver (oemNN.inf), OriginalFileName (the .inf under %SystemRoot%\System32\DriverStore\FileRepository\<folder>),
# ProviderName, ClassName, Version, Date and BootCritical. pnputil.exe /delete-driver removes them.

function Get-WindowsDriver {
    param([switch]$Online)
    Read-State WindowsDriver.json
}
