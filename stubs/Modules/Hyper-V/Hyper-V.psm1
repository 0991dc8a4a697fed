<#
    Stand-in for the Hyper-V host's replication cmdlets, used off Windows. PowerShell loads it by
    itself when stubs/Modules is on PSModulePath. The VM replication records come from the JSON
    file that the environment variable HYPERV_REPLICATION_DATA names, with Hyper-V's property
    names; sizes are in bytes. A missing file is reported as an error record, as Hyper-V reports
    a query it cannot answer.
#>

function Measure-VMReplication
{
    param([string] $ReplicationMode)

    $DataFile = $env:HYPERV_REPLICATION_DATA
    if (-not $DataFile -or -not (Test-Path -LiteralPath $DataFile))
    {
        Write-Error "Hyper-V replication data was not found: '$DataFile'."
        return
    }

    $Records = Get-Content -Raw -LiteralPath $DataFile | ConvertFrom-Json
    foreach ($Record in $Records)
    {
        if (-not $ReplicationMode -or $Record.ReplicationMode -eq $ReplicationMode)
        {
            $Record
        }
    }
}

function Get-VMReplication
{
    param([string] $ReplicationMode)

    Measure-VMReplication @PSBoundParameters
}

Export-ModuleMember -Function Measure-VMReplication, Get-VMReplication
