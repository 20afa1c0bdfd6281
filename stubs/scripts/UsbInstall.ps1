# Stand-in for the Windows printer installer script UsbInstall.ps1 (this project has no Windows): see README "Stand-ins".
# Run by UsbInstallForm: powershell.exe -File UsbInstall.ps1 -ConfigPath <json> -Mode detect|install.
# No USB printer is attached to this machine: the attached devices come from the stand-in device
# list named by LANNEDOR_USB_DEVICES (stubs/setup.sh links stubs/windows/usb-devices.json to
# /var/lib/lannedor-stubs/usb-devices.json, the default), each {Name, HardwareId}. Drivers and
# print queues live in the stand-in printer store Install.ps1 also uses
# (LocalApplicationData\LanneDor-StandIn\windows-printers.json).
#   detect : Devices (Name, HardwareId, Status "OK" when an installed driver names its hardware id),
#            Queues on USB ports (Name, DriverName, PortName), Guess = the Id of the config's Models
#            whose alias matches an attached device's name.
#   install: the INF files under DriverDir (DataRoot, or SharedRoot for Drivers/ when set) are added;
#            an attached device whose hardware id an INF names gets its queue on the next USBnnn
#            port (Default, TestPage logged), Scan adds a NAPS2 profile from ScanTemplate.
# Log: LogPath. Result: ResultPath (detect: Devices, Queues, Guess; install: Success, Message).
param(
    [Parameter(Mandatory = $true)][string]$ConfigPath,
    [Parameter(Mandatory = $true)][ValidateSet('detect', 'install')][string]$Mode
)
$ErrorActionPreference = 'Stop'
$cfg = Get-Content -LiteralPath $ConfigPath -Raw -Encoding utf8 | ConvertFrom-Json
# Folders come as Windows paths, where the backslash separates folders too.
foreach ($k in 'DataRoot', 'SharedRoot') { if ($cfg.$k) { $cfg.$k = ([string]$cfg.$k).Replace('\', '/') } }
function Log([string]$text) { Add-Content -LiteralPath $cfg.LogPath -Value ('[{0:HH:mm:ss}] {1}' -f (Get-Date), $text) -Encoding utf8 }
function Write-Result($result) { $result | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $cfg.ResultPath -Encoding utf8 }
function Normalize([string]$value) {
    $t = ([regex]::Replace(("$value").Trim(), '\s+', ' ')).ToUpperInvariant()
    [regex]::Replace($t, '^(CANON .+?) \d+\.\d+(?:\.\d+)*$', '$1')
}
$statePath = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'LanneDor-StandIn/windows-printers.json'
$state = if (Test-Path -LiteralPath $statePath) { Get-Content -LiteralPath $statePath -Raw -Encoding utf8 | ConvertFrom-Json -AsHashtable } else { @{} }
foreach ($k in 'Queues', 'Drivers', 'Scanners') { if (-not $state[$k]) { $state[$k] = @() } }
$listPath = if ($env:LANNEDOR_USB_DEVICES) { $env:LANNEDOR_USB_DEVICES } else { '/var/lib/lannedor-stubs/usb-devices.json' }
$attached = @(if (Test-Path -LiteralPath $listPath) { Get-Content -LiteralPath $listPath -Raw -Encoding utf8 | ConvertFrom-Json })
function Driver-For($device) { $state.Drivers | Where-Object { @($_.HardwareIds) -contains $device.HardwareId } | Select-Object -First 1 }

try {
    if ($Mode -eq 'detect') {
        Log "USB 장치 찾기 · 연결된 장치 $($attached.Count)대"
        $devices = @(foreach ($d in $attached) {
            $status = if (Driver-For $d) { 'OK' } else { 'Error' }
            Log "  $($d.Name) [$($d.HardwareId)] · $(if ($status -eq 'OK') { '드라이버 있음' } else { '드라이버 없음' })"
            [ordered]@{ Name = $d.Name; HardwareId = $d.HardwareId; Status = $status }
        })
        $queues = @($state.Queues | Where-Object { "$($_.PortName)" -like 'USB*' } | ForEach-Object { [ordered]@{ Name = $_.Name; DriverName = $_.DriverName; PortName = $_.PortName } })
        $guess = ''
        foreach ($d in $attached) {
            foreach ($m in @($cfg.Models)) {
                if (-not $guess -and (@($m.Aliases) | Where-Object { (Normalize $_) -eq (Normalize $d.Name) })) { $guess = [string]$m.Id }
            }
        }
        Log ('추정 기계: ' + $(if ($guess) { $guess } else { '없음' }))
        Write-Result ([ordered]@{ Devices = $devices; Queues = $queues; Guess = $guess })
        exit 0
    }

    $root = if ($cfg.SharedRoot -and "$($cfg.DriverDir)" -match '^Drivers(/|$)') { $cfg.SharedRoot } else { $cfg.DataRoot }
    $driverDir = Join-Path $root $cfg.DriverDir
    Log "USB 설치 · $($cfg.ModelId) · 드라이버 폴더 $driverDir"
    $infs = @(if (Test-Path -LiteralPath $driverDir) { Get-ChildItem -LiteralPath $driverDir -Recurse -Filter *.inf })
    if ($infs.Count -eq 0) { throw "드라이버 폴더에 INF가 없습니다: $($cfg.DriverDir)" }
    $template = $null
    if ($cfg.Scan) {
        $template = Join-Path $cfg.DataRoot $cfg.ScanTemplate
        if (-not $cfg.ScanTemplate -or -not (Test-Path -LiteralPath $template)) { throw "스캔 설정 파일이 없습니다: $($cfg.ScanTemplate)" }
    }
    $bound = $null
    foreach ($inf in $infs) {
        foreach ($line in (Get-Content -LiteralPath $inf.FullName)) {
            if ($line -match '^\s*"([^"]+)"\s*=\s*[^,]+,(.+)$') {
                $name = $Matches[1]; $ids = @($Matches[2] -split ',' | ForEach-Object { $_.Trim() })
                if (-not ($state.Drivers | Where-Object { $_.Name -eq $name })) {
                    $state.Drivers += @{ Name = $name; Inf = $inf.FullName; HardwareIds = $ids }
                    Log "pnputil /add-driver `"$($inf.FullName)`" /install · $name"
                }
                if (-not $bound) { $bound = $attached | Where-Object { $ids -contains $_.HardwareId } | Select-Object -First 1 | ForEach-Object { @{ Device = $_; Driver = $name } } }
            }
        }
    }
    if (-not $bound) {
        Log '연결된 USB 기계 중 이 드라이버가 맞는 것이 없습니다 → 드라이버만 넣어 둠'
        $message = "$($cfg.ModelId) 드라이버를 넣어 두었습니다. USB 케이블을 꽂고 프린터를 켜면 잡힙니다."
    } else {
        $queue = $bound.Driver
        $state.Queues = @($state.Queues | Where-Object { $_.Name -ne $queue })
        $used = @($state.Queues | ForEach-Object { "$($_.PortName)" })
        $n = 1; while ($used -contains ('USB{0:000}' -f $n)) { $n++ }
        $port = 'USB{0:000}' -f $n
        $state.Queues += @{ Name = $queue; DriverName = $bound.Driver; PortName = $port; Model = $cfg.ModelId; Options = @{} }
        Log "$($bound.Device.Name) [$($bound.Device.HardwareId)] → 드라이버 잡힘 · Add-Printer `"$queue`" ($port)"
        if ($cfg.Default) { $state.Default = $queue; Log "기본 프린터: $queue" }
        if ($cfg.TestPage) { Log "테스트 페이지 인쇄: $queue" }
        if ($cfg.Scan) { $state.Scanners += @{ Queue = $queue; Model = $cfg.ModelId; Kind = 'usb-naps2'; Template = $template }; Log "NAPS2 USB 스캔 프로필: $(Split-Path -Leaf $template)" }
        $message = "$queue ($port)"
    }
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $statePath) | Out-Null
    $state | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $statePath -Encoding utf8
    Log "완료 · $message"
    Write-Result ([ordered]@{ Success = $true; Message = $message })
} catch {
    Log "실패 · $($_.Exception.Message)"
    Write-Result ([ordered]@{ Success = $false; Message = $_.Exception.Message; Devices = @(); Queues = @(); Guess = '' })
}
