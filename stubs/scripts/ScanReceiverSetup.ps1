# Stand-in for the Windows printer installer script ScanReceiverSetup.ps1 (this project has no Windows): see README "Stand-ins".
# Run by Setup.EnableScanReceivers after a clean batch: powershell.exe -File ScanReceiverSetup.ps1
# [-Printers a,b] -DisplayName SCAN-nnn -Source <work>\TeldaTia_Manager.exe -ResultPath <json>
# [-FolderOnly ...] [-CountOnly c,d]. It really installs the scan-receiver tray: copies Source to
# <CommonApplicationData>\TeldaTia\Manager\TeldaTia_Manager.exe (the ScanTray.InstalledExe path) and
# writes scan-receiver.json beside it (DisplayName, Printers = the printers with a scanner set up,
# CountPrinters = the rest and the count-only ones; other keys of an existing file are kept), so the
# tray started afterwards serves them. Which printers have a scanner comes from the stand-in
# printer store Install.ps1 fills. The Windows autostart entry and firewall rule are only logged.
# Result: Message, Details, Registered, Skipped. -ValidateOnly reports and changes nothing.
param(
    [string]$Printers = '',
    [Parameter(Mandatory = $true)][string]$DisplayName,
    [Parameter(Mandatory = $true)][string]$Source,
    [Parameter(Mandatory = $true)][string]$ResultPath,
    [string]$FolderOnly = '',
    [string]$CountOnly = '',
    [switch]$ValidateOnly
)
$ErrorActionPreference = 'Stop'
$details = [Collections.Generic.List[string]]::new()
function Finish([string]$message, $registered, $skipped, [int]$code) {
    [ordered]@{ Message = $message; Details = @($details); Registered = @($registered); Skipped = @($skipped) } |
        ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $ResultPath -Encoding utf8
    exit $code
}
function List([string]$text) { @($text -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ }) }

$statePath = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'LanneDor-StandIn/windows-printers.json'
$state = if (Test-Path -LiteralPath $statePath) { Get-Content -LiteralPath $statePath -Raw -Encoding utf8 | ConvertFrom-Json } else { $null }
$scanners = @(if ($state) { $state.Scanners })
$registered = @(); $skipped = @()
foreach ($ip in (List $Printers)) {
    if ($scanners | Where-Object { $_.IP -eq $ip }) { $registered += $ip; $details.Add("$ip : 스캔 장치 확인 → '$DisplayName' 수신 등록") }
    else { $skipped += $ip; $details.Add("$ip : 설치된 스캔 장치 없음 → 장수 확인만") }
}
foreach ($folder in (List $FolderOnly)) { $details.Add("$folder : 폴더 스캔만 (수신 등록 안 함)") }
$counts = @((List $CountOnly) + $skipped)
foreach ($ip in (List $CountOnly)) { $details.Add("$ip : 장수 확인 대상") }

$dir = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'TeldaTia/Manager'
$exe = Join-Path $dir 'TeldaTia_Manager.exe'
$configPath = Join-Path $dir 'scan-receiver.json'
if (-not (Test-Path -LiteralPath $Source)) { Finish "설치 원본이 없습니다: $Source" @() @() 1 }
if ($ValidateOnly) { Finish "모의 점검 · 수신 등록 $($registered.Count)대 · 스캔 없음 $($skipped.Count)대 (변경 없음)" $registered $skipped 0 }

New-Item -ItemType Directory -Force -Path $dir | Out-Null
Copy-Item -LiteralPath $Source -Destination $exe -Force
$details.Add("스캔 수신 프로그램 설치: $exe")
$config = [ordered]@{}
if (Test-Path -LiteralPath $configPath) {
    (Get-Content -LiteralPath $configPath -Raw -Encoding utf8 | ConvertFrom-Json).PSObject.Properties | ForEach-Object { $config[$_.Name] = $_.Value }
}
# Printers already served by this PC stay; a printer now registered for scanning leaves the count-only list.
$printersNow = @(@($config['Printers']) + $registered | Where-Object { $_ } | Select-Object -Unique)
$countsNow = @(@($config['CountPrinters']) + $counts | Where-Object { $_ -and $printersNow -notcontains $_ } | Select-Object -Unique)
$config['DisplayName'] = $DisplayName
$config['Printers'] = $printersNow
$config['CountPrinters'] = $countsNow
$config | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $configPath -Encoding utf8
$details.Add("설정 저장: $configPath (스캔 $($printersNow.Count)대 · 장수만 $($countsNow.Count)대)")
$port = if ($config['Port']) { $config['Port'] } else { 5390 }
$details.Add("시작 프로그램 등록: `"$exe`" (로그온 시 트레이) · 방화벽 허용: TCP $port, FTP")
Finish ("수신 등록 $($registered.Count)대 · 스캔 없음 $($skipped.Count)대 · 이름 $DisplayName") $registered $skipped 0
