# Stand-in for the Windows printer installer script PrinterCleanup.ps1 (this project has no Windows): see README "Stand-ins".
# Called by Install.ps1 before a printer is added ("같은 이름은 삭제 후 재설치"): removes from the
# stand-in printer store every queue with one of the new names and every queue left on the same
# IP port under another name, logging the Remove-Printer calls Windows would make.
param([hashtable]$State, [string[]]$Names = @(), [string]$IP, [scriptblock]$Log)
$keep = @()
foreach ($q in @($State.Queues)) {
    if ($Names -contains $q.Name -or $q.PortName -eq "IP_$IP") { & $Log "Remove-Printer `"$($q.Name)`" (같은 이름 또는 같은 포트)" }
    else { $keep += $q }
}
$State.Queues = $keep
if ($State.Default -and -not ($keep | Where-Object { $_.Name -eq $State.Default })) { $State.Default = $null }
