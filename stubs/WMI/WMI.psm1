# Stand-in for the WMI/CIM service of inventoried Windows computers: Get-WmiObject, Get-ScheduledTask,
# Get-ScheduledTaskInfo and Invoke-CimMethod answer from the repository JSON named by $env:WMI_REPOSITORY.

function New-WmiException([string]$message, [int]$hresult) {
    [Runtime.InteropServices.COMException]::new($message, $hresult)
}

function Find-Key($table, [string]$name) {
    foreach ($key in $table.Keys) { if ($key.Replace('/', '\') -eq $name.Replace('/', '\')) { return $key } }
}

# Repository: { computer: { namespace: { class: [ instance, ... ] } } }
function Get-Instances([string]$computer, [string]$namespace, [string]$class) {
    $repo = Get-Content -Raw -LiteralPath $env:WMI_REPOSITORY | ConvertFrom-Json -AsHashtable
    if ($computer -in '', '.', 'localhost') { $computer = [Environment]::MachineName }
    $c = Find-Key $repo $computer
    if ($null -eq $c) { throw (New-WmiException 'The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)' 0x800706BA) }
    $n = Find-Key $repo[$c] $namespace
    if ($null -eq $n) { throw (New-WmiException 'Invalid namespace ' 0x8004100E) }
    $k = Find-Key $repo[$c][$n] $class
    if ($null -eq $k) { throw (New-WmiException 'Invalid class ' 0x80041010) }
    foreach ($instance in $repo[$c][$n][$k]) { $instance }
}

function Get-Value($instance, [string]$name) {
    $key = Find-Key $instance $name
    if ($null -ne $key) { $instance[$key] }
}

function New-Instance($instance, [string[]]$columns, [string]$computer) {
    $row = [ordered]@{}
    if (-not $columns -or $columns -contains '*') { foreach ($key in $instance.Keys) { $row[$key] = $instance[$key] } }
    else { foreach ($name in $columns) { $key = Find-Key $instance $name; if ($null -eq $key) { $key = $name }; $row[$key] = $instance[$key] } }
    if ($computer) { $row['PSComputerName'] = $computer }
    [pscustomobject]$row
}

# WQL where clause: comparisons (=, <>, !=, <, >, <=, >=, LIKE, IS [NOT] NULL) joined by AND, OR, NOT and parentheses.
function Split-Wql([string]$text) {
    @([regex]::Matches($text, "'[^']*'|`"[^`"]*`"|<>|!=|>=|<=|[=<>(),*]|[^\s=<>!(),'`"]+") | ForEach-Object Value)
}

function Read-Or($t, [ref]$p, $i) {
    $v = Read-And $t $p $i
    while ($p.Value -lt $t.Count -and $t[$p.Value] -eq 'OR') { $p.Value++; $r = Read-And $t $p $i; $v = $v -or $r }
    $v
}

function Read-And($t, [ref]$p, $i) {
    $v = Read-Not $t $p $i
    while ($p.Value -lt $t.Count -and $t[$p.Value] -eq 'AND') { $p.Value++; $r = Read-Not $t $p $i; $v = $v -and $r }
    $v
}

function Read-Not($t, [ref]$p, $i) {
    if ($p.Value -ge $t.Count) { throw (New-WmiException 'Invalid query ' 0x80041017) }
    if ($t[$p.Value] -eq 'NOT') { $p.Value++; return -not (Read-Not $t $p $i) }
    if ($t[$p.Value] -eq '(') {
        $p.Value++
        $v = Read-Or $t $p $i
        if ($t[$p.Value] -ne ')') { throw (New-WmiException 'Invalid query ' 0x80041017) }
        $p.Value++
        return $v
    }
    $value = Get-Value $i $t[$p.Value]
    $op = $t[$p.Value + 1]
    if ($op -eq 'IS') {
        $not = $t[$p.Value + 2] -eq 'NOT'
        $p.Value += 3 + [int]$not
        return ($null -eq $value) -xor $not
    }
    $lit = $t[$p.Value + 2]
    if ($null -eq $lit -or $op -notin '=', '<>', '!=', '<', '>', '<=', '>=', 'LIKE') { throw (New-WmiException 'Invalid query ' 0x80041017) }
    $p.Value += 3
    if ($null -eq $value) { return $false }
    if ($lit -match '^[''"]') { $lit = $lit.Substring(1, $lit.Length - 2); $value = [string]$value }
    elseif ($lit -in 'TRUE', 'FALSE') { $lit = $lit -eq 'TRUE'; $value = [bool]$value }
    else { $lit = [double]$lit; $value = [double]$value }
    switch ($op) {
        '=' { $value -eq $lit }
        '<' { $value -lt $lit }
        '>' { $value -gt $lit }
        '<=' { $value -le $lit }
        '>=' { $value -ge $lit }
        'LIKE' { $value -match ('^' + (($lit -split '(%|_|\[[^\]]*\])' | ForEach-Object { if ($_ -eq '%') { '.*' } elseif ($_ -eq '_') { '.' } elseif ($_ -like '`[*') { $_ } else { [regex]::Escape($_) } }) -join '') + '$') }
        default { $value -ne $lit }
    }
}

function Test-Where([string]$where, $instance) {
    if (-not $where) { return $true }
    $tokens = Split-Wql $where
    $pos = 0
    $v = Read-Or $tokens ([ref]$pos) $instance
    if ($pos -ne $tokens.Count) { throw (New-WmiException 'Invalid query ' 0x80041017) }
    $v
}

function Get-WmiObject {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$Class,
        [string]$Query,
        [string]$Namespace = 'root\cimv2',
        [string]$ComputerName = '.',
        [string]$Filter,
        [string[]]$Property = '*'
    )
    try {
        if ($Query) {
            $m = [regex]::Match($Query, '^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$', 'IgnoreCase, Singleline')
            if (-not $m.Success) { throw (New-WmiException 'Invalid query ' 0x80041017) }
            $Property = $m.Groups[1].Value -split '\s*,\s*'
            $Class = $m.Groups[2].Value
            $Filter = $m.Groups[3].Value
        }
        foreach ($instance in Get-Instances $ComputerName $Namespace $Class) {
            if (Test-Where $Filter $instance) { New-Instance $instance $Property }
        }
    }
    catch { $PSCmdlet.WriteError([Management.Automation.ErrorRecord]::new($_.Exception, 'GetWMICOMException', 'InvalidOperation', $ComputerName)) }
}

function Get-ScheduledTask {
    [CmdletBinding()]
    param([string]$CimSession = '.')
    try {
        foreach ($task in Get-Instances $CimSession 'root\Microsoft\Windows\TaskScheduler' 'MSFT_ScheduledTask') { New-Instance $task '*' $CimSession }
    }
    catch { $PSCmdlet.WriteError([Management.Automation.ErrorRecord]::new($_.Exception, 'HRESULT', 'InvalidOperation', $CimSession)) }
}

function Get-ScheduledTaskInfo {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)]$InputObject)
    process {
        try {
            foreach ($info in Get-Instances $InputObject.PSComputerName 'root\Microsoft\Windows\TaskScheduler' 'MSFT_TaskDynamicInfo') {
                if ((Get-Value $info 'TaskName') -eq $InputObject.TaskName -and (Get-Value $info 'TaskPath') -eq $InputObject.TaskPath) {
                    # CIM cmdlets hand datetime properties over as DateTime values
                    foreach ($key in @($info.Keys)) {
                        if ($info[$key] -match '^\d{14}\.\d{6}[+-]\d{3}$') { $info[$key] = [datetime]::ParseExact($info[$key].Substring(0, 21), 'yyyyMMddHHmmss.ffffff', $null) }
                    }
                    New-Instance $info '*' $InputObject.PSComputerName
                }
            }
        }
        catch { $PSCmdlet.WriteError([Management.Automation.ErrorRecord]::new($_.Exception, 'HRESULT', 'InvalidOperation', $InputObject)) }
    }
}

function Invoke-CimMethod {
    [CmdletBinding()]
    param(
        [string]$ComputerName = '.',
        [string]$Namespace = 'root\cimv2',
        [Parameter(Mandatory)][string]$ClassName,
        [Parameter(Mandatory)][string]$MethodName,
        [hashtable]$Arguments = @{}
    )
    try {
        if ($ClassName -ne 'MSFT_WUOperations' -or $MethodName -ne 'ScanForUpdates') { throw (New-WmiException 'Not supported ' 0x8004100C) }
        $updates = @(foreach ($update in Get-Instances $ComputerName $Namespace 'MSFT_WUUpdate') {
            if (Test-Where $Arguments.SearchCriteria $update) { New-Instance $update '*' $ComputerName }
        })
        [pscustomobject]@{ Updates = $updates; ReturnValue = 0; PSComputerName = $ComputerName }
    }
    catch { $PSCmdlet.WriteError([Management.Automation.ErrorRecord]::new($_.Exception, 'HRESULT', 'InvalidOperation', $ComputerName)) }
}

Export-ModuleMember -Function Get-WmiObject, Get-ScheduledTask, Get-ScheduledTaskInfo, Invoke-CimMethod
