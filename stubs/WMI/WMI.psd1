# Manifest of the WMI/CIM stand-in module, so that its commands load on first use.
@{
    RootModule = 'WMI.psm1'
    ModuleVersion = '1.0'
    GUID = '5b0d7c8e-3f43-4c55-9a57-2f1c6c1e9a10'
    FunctionsToExport = @('Get-WmiObject', 'Get-ScheduledTask', 'Get-ScheduledTaskInfo', 'Invoke-CimMethod')
    CmdletsToExport = @()
    VariablesToExport = @()
    AliasesToExport = @()
}
