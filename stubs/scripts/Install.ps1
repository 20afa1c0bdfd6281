# Stand-in for the Windows printer installer script Install.ps1 (this project has no Windows): see README "Stand-ins".
