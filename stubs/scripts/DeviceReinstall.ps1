# Stand-in for the Windows printer installer script DeviceReinstall.ps1 (this project has no Windows): see README "Stand-ins".
# Called by Install.ps1: drops the old device entries (WSD/PnP scanner) Windows kept for this IP so
# the device is found again fresh, logging the pnputil /remove-device calls it would make.
param([hashtable]$State, [string]$IP, [scriptblock]$Log)
$old = @($State.Scanners | Where-Object { $_.IP -eq $IP })
foreach ($s in $old) { & $Log "pnputil /remove-device (이전 스캔 장치 $($s.Kind) · $IP)" }
$State.Scanners = @($State.Scanners | Where-Object { $_.IP -ne $IP })
