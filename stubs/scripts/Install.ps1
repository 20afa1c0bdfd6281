# Stand-in for the Windows printer installer script Install.ps1 (this project has no Windows): see README "Stand-ins".
# Run by Setup.Install once per ticked printer: powershell.exe -File Install.ps1 -ConfigPath <work>\config-N.json [-ValidateOnly].
# It reads the request the installer wrote, checks it against the profile folder (model known by
# alias, its INF present and naming the driver, the company's print settings files), logs what the
# Windows installer does step by step into <work>\install.log and writes <work>\result.json
# (Success, Message, Model, ScanSkipped, NativeScan). Printers, drivers, scanners and the default
# printer it "installs" go into a stand-in printer store (LocalApplicationData\LanneDor-StandIn\
# windows-printers.json) that ScanReceiverSetup.ps1 and UsbInstall.ps1 read. The test page really
# goes to the printer's TCP 9100. -ValidateOnly checks everything and changes nothing.
param(
    [Parameter(Mandatory = $true)][string]$ConfigPath,
    [switch]$ValidateOnly
)
$ErrorActionPreference = 'Stop'
$work = Split-Path -Parent $ConfigPath
$logPath = Join-Path $work 'install.log'
$resultPath = Join-Path $work 'result.json'
$statePath = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'LanneDor-StandIn/windows-printers.json'

function Log([string]$text) { Add-Content -LiteralPath $logPath -Value ('[{0:HH:mm:ss}] {1}' -f (Get-Date), $text) -Encoding utf8 }
function Finish([bool]$ok, [string]$message, [hashtable]$extra = @{}) {
    $result = [ordered]@{ Success = $ok; Message = $message }
    foreach ($k in $extra.Keys) { $result[$k] = $extra[$k] }
    $result | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $resultPath -Encoding utf8
    Log ($(if ($ok) { '결과: 성공 · ' } else { '결과: 실패 · ' }) + $message)
    exit $(if ($ok) { 0 } else { 1 })
}
# Same comparison as PackageSettings.Normalize.
function Normalize([string]$value) {
    $t = ([regex]::Replace(("$value").Trim(), '\s+', ' ')).ToUpperInvariant()
    [regex]::Replace($t, '^(CANON .+?) \d+\.\d+(?:\.\d+)*$', '$1')
}
# Same rule as PackageSettings.Resolve: Drivers/ and Tools/ come from SharedRoot when it is set.
function Resolve-Data([string]$relative) {
    if ([string]::IsNullOrWhiteSpace($relative)) { return $null }
    $n = $relative.Replace('\', '/')
    $root = if ($cfg.SharedRoot -and ($n -match '^(Drivers|Tools)(/|$)')) { $cfg.SharedRoot } else { $cfg.DataRoot }
    Join-Path $root $n
}

try {
    $cfg = Get-Content -LiteralPath $ConfigPath -Raw -Encoding utf8 | ConvertFrom-Json
} catch { Finish $false ('설치 요청을 읽지 못했습니다: ' + $_.Exception.Message) }
# Folders come as Windows paths, where the backslash separates folders too.
foreach ($k in 'DataRoot', 'SharedRoot') { if ($cfg.$k) { $cfg.$k = ([string]$cfg.$k).Replace('\', '/') } }
$ip = [string]$cfg.IP
$modes = @($cfg.PrintModes)
Log ('━━ ' + $(if ($ValidateOnly) { '모의 점검' } else { '설치' }) + " 시작 · $($cfg.Number)번 · $ip · 인쇄 " + $(if ($modes.Count) { $modes -join '/' } else { '없음' }) + ' · 스캔 ' + $(if ($cfg.Scan) { $cfg.ScanMode } else { '안 함' }))

# --- profile and model ---
$settingsPath = Join-Path $cfg.DataRoot '설정.json'
if (-not (Test-Path -LiteralPath $settingsPath)) { Finish $false "프로필 설정 파일이 없습니다: $settingsPath" }
$settings = Get-Content -LiteralPath $settingsPath -Raw -Encoding utf8 | ConvertFrom-Json
$modelName = [string]$cfg.ExpectedModel
if (-not $modelName) {
    # Without a profile model the printer itself is asked, as the Windows installer does.
    try {
        $xml = Invoke-WebRequest -Uri "http://$ip/DevMgmt/ProductConfigDyn.xml" -TimeoutSec 4 -UseBasicParsing
        if ($xml.Content -match '<dd:MakeAndModel>([^<]+)</dd:MakeAndModel>') { $modelName = $Matches[1].Trim() }
        Log "프린터 응답 모델: $modelName"
    } catch { Log "프린터에서 모델을 읽지 못했습니다: $($_.Exception.Message)" }
}
$model = $null
foreach ($m in @($settings.Models)) { foreach ($a in @($m.Aliases)) { if ((Normalize $a) -eq (Normalize $modelName)) { $model = $m } } }
if (-not $model) { Finish $false ("프로필에 없는 모델입니다: " + $(if ($modelName) { $modelName } else { "$ip 에서 모델 확인 안 됨" })) }
Log "모델: $modelName → $($model.Id) · 드라이버 $($model.DriverName)"
$inf = Resolve-Data $model.Inf
if (-not (Test-Path -LiteralPath $inf)) { Finish $false "드라이버 INF가 프로필에 없습니다: $($model.Inf)" }
$infText = Get-Content -LiteralPath $inf -Raw
if ($infText.IndexOf('"' + $model.DriverName + '"', [StringComparison]::OrdinalIgnoreCase) -lt 0) { Finish $false "INF에 드라이버 '$($model.DriverName)' 항목이 없습니다: $($model.Inf)" }
$hardwareIds = @()
foreach ($line in ($infText -split "`r?`n")) {
    if ($line -match '^\s*"([^"]+)"\s*=\s*[^,]+,(.+)$' -and $Matches[1] -eq $model.DriverName) { $hardwareIds += ($Matches[2] -split ',' | ForEach-Object { $_.Trim() }) }
}
$company = @($settings.Companies) | Where-Object { $_.Id -eq $cfg.CompanyId } | Select-Object -First 1
$profile = if ($company -and $company.Profiles) { $company.Profiles.($model.Id) } else { $null }
$optionFiles = @{}
foreach ($mode in $modes) {
    if ($mode -in 'SP', 'HQ' -and $profile -and $profile.$mode) {
        $file = Resolve-Data $profile.$mode
        if (-not (Test-Path -LiteralPath $file)) { Finish $false "$mode 인쇄 설정 파일이 없습니다: $($profile.$mode)" }
        $optionFiles[$mode] = $file
    }
}
$noScan = if ($null -ne $model.NoScan) { [bool]$model.NoScan } else { $model.Id -eq 'hp9110' }
$scanTemplate = if ($profile -and $profile.ScanTemplate) { Resolve-Data $profile.ScanTemplate } else { $null }
if ($cfg.Scan -and -not $noScan -and $cfg.ScanMode -eq 'naps2' -and $scanTemplate -and -not (Test-Path -LiteralPath $scanTemplate)) { Finish $false "스캔 설정 파일이 없습니다: $($profile.ScanTemplate)" }
$msi = Resolve-Data 'Tools/TnboxMpsInstaller_ko.msi'
if ($cfg.Tintec) {
    if (-not (Test-Path -LiteralPath $msi)) { Finish $false '모니터링 설치 파일(Tools/TnboxMpsInstaller_ko.msi)이 없습니다.' }
    if (-not $ValidateOnly) {
        $box = [string]$cfg.TintecCredentialPath
        $head = if ($box -and (Test-Path -LiteralPath $box)) { [Text.Encoding]::ASCII.GetString([IO.File]::ReadAllBytes($box), 0, 23) } else { '' }
        if ($head -ne "TELDATIA-TNBOX-DPAPI-1`n") { Finish $false '모니터링 계정 파일이 없거나 올바르지 않습니다.' }
    }
}
$maker = ($model.DriverName -split ' ')[0]
$queues = @($modes | ForEach-Object { '{0}_{1}_{2}_{3}' -f $cfg.Number, $_, $model.QueueTag, $maker })
$scanSkipped = [bool]($cfg.Scan -and $noScan)

if ($ValidateOnly) {
    Log ('모의 점검: 만들 대기열 ' + $(if ($queues.Count) { $queues -join ', ' } else { '없음 (스캔만)' }) + " · 포트 IP_$ip · 드라이버 $($model.DriverName)")
    Finish $true "모의 점검 통과 · $($model.Id) (변경 없음)" @{ Model = $modelName; ScanSkipped = $scanSkipped }
}

# --- install ---
$state = if (Test-Path -LiteralPath $statePath) { Get-Content -LiteralPath $statePath -Raw -Encoding utf8 | ConvertFrom-Json -AsHashtable } else { @{} }
foreach ($k in 'Queues', 'Drivers', 'Scanners') { if (-not $state[$k]) { $state[$k] = @() } }
& (Join-Path $PSScriptRoot 'PrinterCleanup.ps1') -State $state -Names $queues -IP $ip -Log ${function:Log}
& (Join-Path $PSScriptRoot 'DeviceReinstall.ps1') -State $state -IP $ip -Log ${function:Log}
if (-not ($state.Drivers | Where-Object { $_.Name -eq $model.DriverName })) {
    $state.Drivers += @{ Name = $model.DriverName; Inf = $inf; HardwareIds = $hardwareIds }
    Log "pnputil /add-driver `"$inf`" /install · Add-PrinterDriver `"$($model.DriverName)`""
} else { Log "드라이버 이미 있음: $($model.DriverName)" }
Log "Add-PrinterPort IP_$ip (Standard TCP/IP, RAW 9100)"
for ($i = 0; $i -lt $queues.Count; $i++) {
    $state.Queues += @{ Name = $queues[$i]; DriverName = $model.DriverName; PortName = "IP_$ip"; IP = $ip; Model = $model.Id; Options = @{} }
    Log "Add-Printer `"$($queues[$i])`""
    & (Join-Path $PSScriptRoot 'PrintOptions.ps1') -State $state -Queue $queues[$i] -Mode $modes[$i] -SettingsFile $optionFiles[$modes[$i]] -PharmacyTrays:([bool]$cfg.PharmacyTrays) -Log ${function:Log}
}
if ($cfg.Default -and $queues.Count) {
    $state.Default = $queues[0]
    Log "기본 프린터: $($queues[0])"
}
$nativeScan = $null
if ($scanSkipped) { Log "스캔 없음 기종($($model.Id)) → 스캔 설정 건너뜀" }
elseif ($cfg.Scan) {
    $nativeScan = & (Join-Path $PSScriptRoot 'NativeScan.ps1') -State $state -IP $ip -ModelId $model.Id -ScanMode $cfg.ScanMode -ToolFolder (Resolve-Data (@{ hp9010 = 'Tools/NativeScan/HpTwain'; hp9020 = 'Tools/NativeScan/HpTwain'; hp9120 = 'Tools/NativeScan/HpCommon'; hp9730 = 'Tools/NativeScan/HpCommon' }[$model.Id])) -Template $scanTemplate -Log ${function:Log}
}
if ($cfg.TestPage -and $queues.Count) {
    try {
        $client = [Net.Sockets.TcpClient]::new()
        if (-not $client.ConnectAsync($ip, 9100).Wait(3000)) { throw '9100 포트 응답 없음' }
        $page = [Text.Encoding]::UTF8.GetBytes("TeldaTia test page`r`nQueue: $($queues[0])`r`nDriver: $($model.DriverName)`r`nTime: $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')`r`n`f")
        $client.GetStream().Write($page, 0, $page.Length); $client.Close()
        Log "테스트 페이지 인쇄: $($queues[0])"
    } catch { Log "테스트 페이지 보내기 실패 (설치는 유지): $($_.Exception.Message)" }
}
if ($cfg.Tintec) {
    $ips = if ($cfg.TintecIPFile -and (Test-Path -LiteralPath $cfg.TintecIPFile)) { @(Get-Content -LiteralPath $cfg.TintecIPFile -Encoding utf8 | Where-Object { $_.Trim() }) } else { @($ip) }
    & msiexec.exe /i $msi /qn /norestart /L*v (Join-Path $work 'tnbox-msi.log')
    if ($LASTEXITCODE -ne 0 -and $LASTEXITCODE -ne 3010) { Finish $false "모니터링 설치 실패 (코드 $LASTEXITCODE)" }
    $state.Monitoring = @{ Location = [string]$cfg.TintecLocation; IPs = $ips; Account = $cfg.TintecCredentialPath }
    Log "모니터링 설치 · 계정 상자로 로그인 · 설치장소 $($cfg.TintecLocation) · IP $($ips.Count)대 등록: $($ips -join ', ')"
}
New-Item -ItemType Directory -Force -Path (Split-Path -Parent $statePath) | Out-Null
$state | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $statePath -Encoding utf8
Finish $true ('설치 완료 · ' + $(if ($queues.Count) { $queues -join ', ' } else { '스캔만' })) @{ Model = $modelName; ScanSkipped = $scanSkipped; NativeScan = $nativeScan }
