# Stops the scan started by Scan.ps1 and prints "stopped".
$work = Join-Path $env:ProgramData 'RemoteScan'
$pidFile = Join-Path $work 'scan.pid'

if (Test-Path $pidFile)
{
    Stop-Process -Id (Get-Content $pidFile) -Force -ErrorAction SilentlyContinue
    Remove-Item $pidFile -Force
}
'stopped'
