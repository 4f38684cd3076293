# Sets up a dedicated ANWESEND server on this Windows machine: the AnwesendLauncher.exe beside this
# script runs "--server" as a scheduled task that starts at boot and that Windows restarts when it
# ends, and the game's UDP port is opened in the firewall. Run as administrator.
param(
    [string]$GameDir = "C:\Server\ANWESEND\game",
    [int]$Port = 7777
)
$ErrorActionPreference = "Stop"
$launcher = Join-Path $PSScriptRoot "AnwesendLauncher.exe"
$log = Join-Path $GameDir "server.log"
New-Item -ItemType Directory -Force -Path $GameDir | Out-Null

$action = New-ScheduledTaskAction -Execute $launcher -Argument "--server --dir `"$GameDir`" --port $Port --log `"$log`"" -WorkingDirectory $PSScriptRoot
$trigger = New-ScheduledTaskTrigger -AtStartup
$settings = New-ScheduledTaskSettingsSet -RestartCount 999 -RestartInterval (New-TimeSpan -Minutes 1) -ExecutionTimeLimit ([TimeSpan]::Zero) -StartWhenAvailable
$principal = New-ScheduledTaskPrincipal -UserId "SYSTEM" -LogonType ServiceAccount -RunLevel Highest
Register-ScheduledTask -TaskName "ANWESEND Server" -Action $action -Trigger $trigger -Settings $settings -Principal $principal -Force | Out-Null

Remove-NetFirewallRule -DisplayName "ANWESEND Server UDP $Port" -ErrorAction SilentlyContinue
New-NetFirewallRule -DisplayName "ANWESEND Server UDP $Port" -Direction Inbound -Protocol UDP -LocalPort $Port -Action Allow | Out-Null
Start-ScheduledTask -TaskName "ANWESEND Server"
Write-Host "ANWESEND-Server eingerichtet: Ordner $GameDir, Port UDP $Port, Log $log"
