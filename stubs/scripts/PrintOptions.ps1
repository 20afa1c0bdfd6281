# Stand-in for the Windows printer installer script PrintOptions.ps1 (this project has no Windows): see README "Stand-ins".
# Called by Install.ps1 per queue: applies the print mode (SP normal, HQ high quality, BK mono,
# CL colour), the company's print settings file when the profile names one, and the pharmacy paper
# trays; records them on the queue in the stand-in printer store and logs the Set-PrintConfiguration
# calls Windows would make.
param([hashtable]$State, [string]$Queue, [string]$Mode, [string]$SettingsFile, [switch]$PharmacyTrays, [scriptblock]$Log)
$q = $State.Queues | Where-Object { $_.Name -eq $Queue } | Select-Object -First 1
$options = @{ Mode = $Mode; Color = $(if ($Mode -eq 'BK') { 'Mono' } elseif ($Mode -eq 'CL') { 'Color' } else { 'Driver' }); Quality = $(if ($Mode -eq 'HQ') { 'High' } else { 'Normal' }) }
if ($SettingsFile) { $options.SettingsFile = $SettingsFile; & $Log "Set-PrintConfiguration `"$Queue`" -PrintTicketXml (업체 설정 $(Split-Path -Leaf $SettingsFile))" }
else { & $Log "Set-PrintConfiguration `"$Queue`" · $Mode 기본값 (색 $($options.Color), 품질 $($options.Quality))" }
if ($PharmacyTrays) { $options.Trays = 'pharmacy'; & $Log "`"$Queue`" 용지함: 약국 처방전/약봉투 구분" }
$q.Options = $options
