# Starts a scan with the scanner's command-line tool on this host and prints "started", or
# ErrorScanData JSON ({"errors": [...], "scanType": ...}) when it can't.
param(
    [string]$LicenseKey,
    [string]$ScanType = 'threat',
    [string]$Options = '',
    [string]$Exclusions = '',
    [string]$CustomDb = '',
    [string]$ProxyServer = '',
    [int]$ProxyPort = 0,
    [string]$ProxyUsername = '',
    [string]$ProxyPassword = '',
    [int]$ExtendRebootTime = 1
)

$work = Join-Path $env:ProgramData 'RemoteScan'
$cli = Join-Path $env:ProgramFiles 'Scanner\scanner-cli.exe'

function Write-ScanError([string]$message)
{
    @{ errors = @($message); scanType = $ScanType } | ConvertTo-Json -Compress
    exit 1
}

# Writes a Base64 argument to a file in the work folder and returns its path.
function Save-Base64([string]$content, [string]$name)
{
    $path = Join-Path $work $name
    [IO.File]::WriteAllBytes($path, [Convert]::FromBase64String($content))
    return $path
}

if (-not (Test-Path $cli)) { Write-ScanError "The scanner's command-line tool is not installed: $cli" }
New-Item -ItemType Directory -Force -Path $work | Out-Null
Remove-Item (Join-Path $work 'report.json') -ErrorAction SilentlyContinue

if ($ProxyServer)
{
    $proxyArgs = @('proxy', '-server', $ProxyServer, '-port', $ProxyPort)
    if ($ProxyUsername) { $proxyArgs += @('-user', $ProxyUsername, '-password', $ProxyPassword) }
    & $cli @proxyArgs | Out-Null
}

& $cli register -key $LicenseKey | Out-Null
if ($LASTEXITCODE -ne 0) { Write-ScanError 'The license could not be activated.' }

$scanArgs = @('scan', "-$ScanType", '-report', (Join-Path $work 'report.json')) + ($Options -split ' ' | Where-Object { $_ })
if ($Exclusions) { $scanArgs += @('-exclusions', (Save-Base64 $Exclusions 'exclusions.txt')) }
if ($CustomDb) { $scanArgs += @('-customdb', (Save-Base64 $CustomDb 'customdb.txt')) }
if ($ExtendRebootTime -eq 1) { $scanArgs += '-extendreboottime' }

try
{
    $process = Start-Process -FilePath $cli -ArgumentList $scanArgs -WindowStyle Hidden -PassThru
}
catch
{
    Write-ScanError "The scan could not be started: $($_.Exception.Message)"
}
Set-Content -Path (Join-Path $work 'scan.pid') -Value $process.Id
'started'
