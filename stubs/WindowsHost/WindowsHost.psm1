# Stand-in for the target Windows machine: the WMI class Win32_OperatingSystem and the Windows
# Update Agent's Microsoft.Update.Session, which Linux lacks. PowerShell autoloads this module
# when `stubs` is on PSModulePath and a script calls Get-CimInstance. The machine it describes is
# the JSON file named by the environment variable WINDOWS_HOST_FILE (see host.json).

function Read-WindowsHost
{
    Get-Content -Raw -LiteralPath $env:WINDOWS_HOST_FILE | ConvertFrom-Json
}

function Get-CimInstance
{
    param([Parameter(Mandatory, Position = 0)][string]$ClassName)

    if ($ClassName -ne 'Win32_OperatingSystem')
    {
        throw "The Windows host stand-in has no class $ClassName."
    }

    $machine = Read-WindowsHost
    [pscustomobject]@{ Caption = $machine.Caption; InstallDate = [datetime]$machine.InstallDate }
}

# Makes the update session; every other call goes to the real New-Object.
function New-Object
{
    if ($args.Count -ne 2 -or $args[0] -ne '-ComObject' -or $args[1] -ne 'Microsoft.Update.Session')
    {
        return Microsoft.PowerShell.Utility\New-Object @args
    }

    $machine = Read-WindowsHost
    # Like the agent: updates as listed, whatever the criteria; history newest first, in UTC.
    $searcher = [pscustomobject]@{
        Updates = @($machine.Updates)
        History = @($machine.History | ForEach-Object {
            [pscustomobject]@{ Title = $_.Title; Date = ([datetime]$_.Date).ToUniversalTime(); ResultCode = [int]$_.ResultCode }
        } | Sort-Object Date -Descending)
    }
    $searcher | Add-Member ScriptMethod Search { param($criteria) [pscustomobject]@{ Updates = $this.Updates } }
    $searcher | Add-Member ScriptMethod GetTotalHistoryCount { $this.History.Count }
    $searcher | Add-Member ScriptMethod QueryHistory { param($start, $count) $this.History | Select-Object -Skip $start -First $count }

    $session = [pscustomobject]@{ Searcher = $searcher }
    $session | Add-Member ScriptMethod CreateUpdateSearcher { $this.Searcher }
    $session
}

Export-ModuleMember -Function Get-CimInstance, New-Object
