# Get-CimInstance / Remove-CimInstance over state/<ClassName>.json (Win32_Volume, Win32_ShadowCopy,
# Win32_ShadowStorage, ...). Win32_ShadowStorage's Volume is an object with the volume's DeviceID.

function Get-CimInstance {
    param([Parameter(Mandatory, Position = 0)][string]$ClassName)
    foreach ($o in Read-State "$ClassName.json") {
        $o | Add-Member -NotePropertyName CimClassName -NotePropertyValue $ClassName -Force
        $o
    }
}

# An instance is told apart by its ID, else by its DeviceID.
function Remove-CimInstance {
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline)]$InputObject)
    process {
        $key = if ($InputObject.ID) { 'ID' } else { 'DeviceID' }
        $rest = Read-State "$($InputObject.CimClassName).json" | Where-Object { $_.$key -ne $InputObject.$key }
        Write-State "$($InputObject.CimClassName).json" $rest
    }
}
