# Stand-in for the Windows printer installer script NativeScan.ps1 (this project has no Windows): see README "Stand-ins".
# Called by Install.ps1 when scanning is asked: sets up the scanner of the printer at -IP the way
# -ScanMode says (native: the maker's scan tool from the profile's Tools folder when there is one,
# else the WSD scanner; naps2: a NAPS2 profile from the company's scan template; wsd: WSD only),
# records it in the stand-in printer store and returns the NativeScan result Setup.Install reads:
# Pending is true when the printer does not answer, so Windows could not find its scan device yet.
param([hashtable]$State, [string]$IP, [string]$ModelId, [string]$ScanMode, [string]$ToolFolder, [string]$Template, [scriptblock]$Log)
$online = $false
try { $c = [Net.Sockets.TcpClient]::new(); $online = $c.ConnectAsync($IP, 80).Wait(2000) -and $c.Connected; $c.Close() } catch { }
$kind = 'wsd'
if ($ScanMode -eq 'native' -and $ToolFolder -and (Test-Path -LiteralPath $ToolFolder)) { $kind = 'native'; & $Log "제조사 스캔 도구 설치: $ToolFolder" }
elseif ($ScanMode -eq 'naps2') { $kind = 'naps2'; & $Log ('NAPS2 스캔 프로필 만들기' + $(if ($Template) { ": $(Split-Path -Leaf $Template)" } else { ' (기본 설정)' })) }
& $Log "WSD 스캔 장치 등록: $IP ($kind)"
$State.Scanners = @($State.Scanners) + @(@{ IP = $IP; Model = $ModelId; Kind = $kind; Template = $Template; Found = $online })
if ($online) { return @{ Pending = $false; Kind = $kind; Message = "$IP 스캔 장치 확인" } }
& $Log "$IP 가 응답하지 않아 스캔 장치를 아직 찾지 못했습니다"
return @{ Pending = $true; Kind = $kind; Message = "$IP 프린터가 응답하지 않아 스캔 장치를 확인하지 못했습니다.`n프린터를 켜고 같은 네트워크에 연결한 뒤 다시 설치하면 스캔이 잡힙니다." }
