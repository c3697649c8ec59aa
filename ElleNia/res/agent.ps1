# ETS2-Box agent: relays the game's telemetry and the site's window commands between the game
# and the cockpit site. The desktop app extracts this file next to config.json and runs it;
# it stops when stop.flag appears beside it or the app's process (WELDEREX_GUI_PID) is gone.
$ErrorActionPreference = 'Stop'
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false } catch {}
$AgentVersion = '1.2.1'
$dir = $PSScriptRoot
$stopFlag = Join-Path $dir 'stop.flag'
$statusPath = Join-Path $dir 'status.json'
$utf8 = New-Object System.Text.UTF8Encoding $false

function Say($text) { [Console]::WriteLine('[代理] ' + $text) }

try { $config = [IO.File]::ReadAllText((Join-Path $dir 'config.json'), $utf8) | ConvertFrom-Json } catch { $config = $null }
$server = if ($config -and $config.server) { ([string]$config.server).TrimEnd('/') } else { '' }
$token = if ($config -and $config.token) { ([string]$config.token).Trim() } else { '' }
if (-not $token) { Say '没有设备令牌，请先在电脑端登录账号'; exit 1 }

$guiPid = 0
[void][int]::TryParse([string]$env:WELDEREX_GUI_PID, [ref]$guiPid)
$machine = [Environment]::MachineName
try { $machine = (Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Cryptography' -Name MachineGuid).MachineGuid } catch {}

try {
    Add-Type -Namespace Welderex -Name User32 -MemberDefinition @'
[DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
[DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
'@
} catch {}

function Read-Telemetry {
    $map = [System.IO.MemoryMappedFiles.MemoryMappedFile]::OpenExisting('Local\Ets2TelemetryServer')
    try {
        $view = $map.CreateViewAccessor(0, 16384, [System.IO.MemoryMappedFiles.MemoryMappedFileAccess]::Read)
        try {
            return @{
                paused = $view.ReadUInt32(4) -ne 0
                speed = [Math]::Round($view.ReadSingle(24) * 3.6, 1)
                gear = $view.ReadInt32(64)
                rpm = [Math]::Round($view.ReadSingle(80))
                fuel = [Math]::Round($view.ReadSingle(88), 1)
                fuelCapacity = [Math]::Round($view.ReadSingle(92), 1)
            }
        } finally { $view.Dispose() }
    } finally { $map.Dispose() }
}

function Get-Foreground {
    try {
        $processId = [uint32]0
        [void][Welderex.User32]::GetWindowThreadProcessId([Welderex.User32]::GetForegroundWindow(), [ref]$processId)
        return (Get-Process -Id $processId).ProcessName
    } catch { return '' }
}

# Each command presses the key that BindWindowsJson binds to it in controls.sii.
$keys = @{ lwinopen = @($false, 0x77); lwinclose = @($true, 0x77); rwinopen = @($false, 0x79); rwinclose = @($true, 0x79) }

function Send-WindowCommand($action, $foreground) {
    $key = $keys[[string]$action]
    if (-not $key) { Say ('未知指令：' + $action); return }
    if ($foreground -ne 'eurotrucks2' -and $foreground -ne 'amtrucks') { Say ('游戏不在前台，已跳过指令：' + $action); return }
    if ($key[0]) { [Welderex.User32]::keybd_event(0x11, 0, 0, [UIntPtr]::Zero) }
    [Welderex.User32]::keybd_event($key[1], 0, 0, [UIntPtr]::Zero)
    Start-Sleep -Milliseconds 60
    [Welderex.User32]::keybd_event($key[1], 0, 2, [UIntPtr]::Zero)
    if ($key[0]) { [Welderex.User32]::keybd_event(0x11, 0, 2, [UIntPtr]::Zero) }
    Say ('已执行指令：' + $action)
}

Say ('已启动 v' + $AgentVersion + '，网站 ' + $server)
$connected = $null
$bound = $false
$lastError = ''
while (-not (Test-Path $stopFlag)) {
    if ($guiPid -gt 0 -and -not (Get-Process -Id $guiPid -ErrorAction SilentlyContinue)) { Say '电脑端已退出'; break }
    $telemetry = $null
    $telemetryError = ''
    try { $telemetry = Read-Telemetry } catch { $telemetryError = '读取遥测失败（游戏或遥测插件未运行）：' + $_.Exception.GetBaseException().Message }
    $foreground = Get-Foreground
    $body = @{ version = $AgentVersion; machine = $machine; telemetry = $telemetry; foreground = $foreground } | ConvertTo-Json -Depth 5 -Compress
    $commands = @()
    try {
        $reply = Invoke-RestMethod -Method Post -Uri ($server + '/api/cab/agent/sync') -Headers @{ Authorization = 'Bearer ' + $token } -ContentType 'application/json; charset=utf-8' -Body $utf8.GetBytes($body) -TimeoutSec 10
        $bound = [bool]$reply.bound
        if ($reply.commands) { $commands = @($reply.commands) }
        $lastError = ''
        if ($connected -ne $true) { Say '已连接网站' }
        $connected = $true
    } catch {
        $message = $_.Exception.Message
        try { if ($_.ErrorDetails.Message) { $message = ($_.ErrorDetails.Message | ConvertFrom-Json).error } } catch {}
        if ($connected -ne $false -or $message -ne $lastError) { Say ('未连接网站：' + $message) }
        $lastError = $message
        $connected = $false
        $bound = $false
    }
    foreach ($command in $commands) { Send-WindowCommand $command $foreground }
    $status = @{ at = [DateTime]::UtcNow.ToString('o'); connected = $connected; bound = $bound; telemetry = $telemetry; telemetryError = $telemetryError; foreground = $foreground; version = $AgentVersion }
    try {
        [IO.File]::WriteAllText($statusPath + '.tmp', ($status | ConvertTo-Json -Depth 5 -Compress), $utf8)
        Move-Item -LiteralPath ($statusPath + '.tmp') -Destination $statusPath -Force
    } catch { Say ('写入状态失败：' + $_.Exception.Message) }
    Start-Sleep -Milliseconds 1000
}
Say '已退出'
exit 0
