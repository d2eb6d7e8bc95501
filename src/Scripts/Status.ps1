# Prints "running" while the scan started by Scan.ps1 runs, then its report JSON (with
# rebootRequired added), or ErrorScanData JSON. -RemoveFiles 1 removes the work folder afterwards.
param([int]$RemoveFiles = 1)

$work = Join-Path $env:ProgramData 'RemoteScan'
$pidFile = Join-Path $work 'scan.pid'
$reportFile = Join-Path $work 'report.json'

function Write-ScanError([string]$message)
{
    @{ errors = @($message) } | ConvertTo-Json -Compress
    exit 1
}

if (-not (Test-Path $pidFile)) { Write-ScanError 'No scan was started on this host.' }
if (Get-Process -Id (Get-Content $pidFile) -ErrorAction SilentlyContinue)
{
    'running'
    exit 0
}
if (-not (Test-Path $reportFile)) { Write-ScanError 'The scan ended without a report.' }

$report = Get-Content $reportFile -Raw | ConvertFrom-Json
$pending = Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue
$report | Add-Member -NotePropertyName rebootRequired -NotePropertyValue ($null -ne $pending) -Force
$report | ConvertTo-Json -Depth 20 -Compress

if ($RemoveFiles -eq 1) { Remove-Item $work -Recurse -Force -ErrorAction SilentlyContinue }
