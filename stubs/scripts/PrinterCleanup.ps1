# Stand-in for the Windows printer installer script PrinterCleanup.ps1 (this project has no Windows): see README "Stand-ins".
