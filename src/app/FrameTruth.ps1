<#
.SYNOPSIS
Frame Truth's full PC scan and its one supported action.
.DESCRIPTION
-Mode Audit prints the frame-truth-audit-v1 audit, with the same keys and nesting as the window's
Store-safe scan, filled by readings that the Store-safe scan leaves untested. A value that the
machine cannot give is null, never an estimate.
-Mode Apply switches Windows to the power plan of the game profile and keeps the previous plan in a
backup file; -Mode Restore sets the saved plan again and removes the backup. Apply needs
-ConfirmApply; -WhatIf reports the change without making it.
#>
[CmdletBinding(SupportsShouldProcess = $true)]
param(
    [Parameter(Mandatory = $true)]
    [ValidateSet('Audit', 'Apply', 'Restore')]
    [string]$Mode,
    [ValidateSet('CrimsonDesert')]
    [string]$Game,
    [switch]$ConfirmApply
)
$ErrorActionPreference = 'Stop'

$HighPerformance = '8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c'
$GameProfiles = [ordered]@{
    CrimsonDesert = [ordered]@{ name = 'Crimson Desert'; power_plan = $HighPerformance; supported_action = 'Switch Windows to the High performance power plan; Restore brings back the previous plan.' }
}
$Backup = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'BrineVik/Frame Truth/power-plan-backup.txt'

# Each reading is guarded on its own: a reading that fails is null and the scan goes on. Lists are
# returned with a leading comma so that a list of one stays a list.
function Get-Reading([scriptblock]$Reading)
{
    try { & $Reading } catch { $null }
}

function Get-ActivePlan
{
    $line = (powercfg /getactivescheme) -join ' '
    if ($LASTEXITCODE -ne 0 -or $line -notmatch '([0-9a-fA-F-]{36})\s+\((.+)\)') { throw 'The active power plan could not be read.' }
    [ordered]@{ guid = $Matches[1].ToLowerInvariant(); name = $Matches[2] }
}

function Set-ActivePlan([string]$Guid)
{
    powercfg /setactive $Guid | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "Windows refused the power plan $Guid." }
}

function Get-Round($Value, [double]$Divisor, [int]$Digits)
{
    if ($null -eq $Value) { return $null }
    [math]::Round([double]$Value / $Divisor, $Digits)
}

function Invoke-Audit
{
    $now = [DateTime]::UtcNow
    $os = Get-Reading { Get-CimInstance -Query 'SELECT Caption,Version,LastBootUpTime FROM Win32_OperatingSystem' }
    $computer = Get-Reading { Get-CimInstance -Query 'SELECT Manufacturer,Model,TotalPhysicalMemory FROM Win32_ComputerSystem' }
    $processor = Get-Reading { Get-CimInstance -Query 'SELECT Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed FROM Win32_Processor' | Select-Object -First 1 }
    $board = Get-Reading { Get-CimInstance -Query 'SELECT Manufacturer,Product,Version FROM Win32_BaseBoard' }
    $bios = Get-Reading { Get-CimInstance -Query 'SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS' }
    $counters = Get-Reading { Get-CimInstance -Query 'SELECT AvailableMBytes,CommittedBytes,CommitLimit,CacheBytes,PoolNonpagedBytes,PoolPagedBytes FROM Win32_PerfFormattedData_PerfOS_Memory' }
    $modules = Get-Reading { , @(Get-CimInstance -Query 'SELECT Manufacturer,PartNumber,Capacity,ConfiguredClockSpeed,Speed,DeviceLocator FROM Win32_PhysicalMemory' | ForEach-Object {
        [ordered]@{ manufacturer = $_.Manufacturer; part_number = "$($_.PartNumber)".Trim(); capacity_gb = Get-Round $_.Capacity 1GB 1; configured_speed_mhz = $_.ConfiguredClockSpeed; rated_speed_mhz = $_.Speed; slot = $_.DeviceLocator } }) }
    $gpus = Get-Reading { , @(Get-CimInstance -Query 'SELECT Name,DriverVersion,DriverDate,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate FROM Win32_VideoController' | ForEach-Object {
        [ordered]@{ name = $_.Name; driver_version = $_.DriverVersion; driver_date = $_.DriverDate; current_resolution = $(if ($_.CurrentHorizontalResolution -gt 0 -and $_.CurrentVerticalResolution -gt 0) { "$($_.CurrentHorizontalResolution)x$($_.CurrentVerticalResolution)" } else { $null }); current_refresh_hz = $_.CurrentRefreshRate } }) }
    $disks = Get-Reading { , @(Get-CimInstance -Query 'SELECT Model,InterfaceType,MediaType,Size,Status FROM Win32_DiskDrive' | ForEach-Object {
        [ordered]@{ model = $_.Model; interface = $_.InterfaceType; media_type = $_.MediaType; size_gb = Get-Round $_.Size 1GB 1; status = $_.Status } }) }
    $network = Get-Reading { , @(Get-CimInstance -Query 'SELECT Name,Manufacturer,NetConnectionID,Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True AND NetEnabled=True' | ForEach-Object {
        [ordered]@{ name = $_.Name; manufacturer = $_.Manufacturer; connection = $_.NetConnectionID; speed_mbps = Get-Round $_.Speed 1000000 0 } }) }
    $sound = Get-Reading { , @(Get-CimInstance -Query 'SELECT Name,Manufacturer,Status FROM Win32_SoundDevice' | ForEach-Object {
        [ordered]@{ name = $_.Name; manufacturer = $_.Manufacturer; status = $_.Status } }) }
    $problemDevices = Get-Reading { , @(Get-CimInstance -Query 'SELECT Name,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0' | ForEach-Object {
        [ordered]@{ name = $_.Name; error_code = $_.ConfigManagerErrorCode } }) }
    $diskHealth = Get-Reading { , @(Get-PhysicalDisk | ForEach-Object {
        [ordered]@{ name = $_.FriendlyName; media_type = "$($_.MediaType)"; health_status = "$($_.HealthStatus)"; operational_status = "$($_.OperationalStatus)" } }) }
    $battery = Get-Reading { Get-CimInstance -Query 'SELECT EstimatedChargeRemaining,BatteryStatus FROM Win32_Battery' | Select-Object -First 1 | ForEach-Object {
        [ordered]@{ charge_percent = $_.EstimatedChargeRemaining; status = $_.BatteryStatus } } }
    $plan = Get-Reading { (Get-ActivePlan).name }
    $defender = Get-Reading { Get-MpComputerStatus }
    $secureBoot = Get-Reading { Confirm-SecureBootUEFI }
    $pendingReboot = Get-Reading { if (Test-Path 'HKLM:\') { (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') } else { $null } }
    $hotfix = Get-Reading { Get-HotFix | Where-Object InstalledOn | Sort-Object InstalledOn -Descending | Select-Object -First 1 | ForEach-Object { [ordered]@{ id = $_.HotFixID; installed_on = $_.InstalledOn.ToString('yyyy-MM-dd') } } }
    $since = (Get-Date).AddDays(-7)
    $whea = Get-Reading { , @(Get-WinEvent -FilterHashtable @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-WHEA-Logger'; StartTime = $since } -ErrorAction SilentlyContinue | ForEach-Object {
        [ordered]@{ time = $_.TimeCreated.ToUniversalTime().ToString('o'); id = $_.Id; message = "$($_.Message)".Split("`n")[0].Trim() } }) }
    $crashes = Get-Reading { , @(Get-WinEvent -FilterHashtable @{ LogName = 'Application'; Id = 1000; StartTime = $since } -ErrorAction SilentlyContinue | ForEach-Object {
        [ordered]@{ time = $_.TimeCreated.ToUniversalTime().ToString('o'); application = $_.Properties[0].Value } }) }
    $topProcesses = Get-Reading { , @(Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 10 | ForEach-Object {
        [ordered]@{ name = $_.ProcessName; id = $_.Id; working_set_mb = Get-Round $_.WorkingSet64 1MB 0; cpu_seconds = Get-Round $_.CPU 1 1 } }) }
    # Fixed drives are read as the Store-safe scan reads them, so both scans agree.
    $drives = @([System.IO.DriveInfo]::GetDrives() | Where-Object { $_.IsReady -and $_.DriveType -eq 'Fixed' } | ForEach-Object {
        [ordered]@{ drive = $_.Name.TrimEnd('\'); file_system = $_.DriveFormat; size_gb = Get-Round $_.TotalSize 1GB 1; free_gb = Get-Round $_.AvailableFreeSpace 1GB 1; free_percent = $(if ($_.TotalSize -gt 0) { [math]::Round($_.AvailableFreeSpace * 100.0 / $_.TotalSize, 1) } else { 0 }) } })

    $availableMb = if ($counters) { [double]$counters.AvailableMBytes } else { $null }
    $committedPercent = if ($counters -and $counters.CommitLimit -gt 0) { [math]::Round($counters.CommittedBytes * 100.0 / $counters.CommitLimit, 1) } else { $null }
    $measured = $null -ne $availableMb -and $null -ne $committedPercent
    $pressure = $measured -and ($availableMb -lt 2048 -or $committedPercent -ge 90)
    $warnings = @()
    if ($measured -and $availableMb -lt 2048) { $warnings += 'Less than 2 GB physical memory is immediately available. Recover headroom before measuring a game.' }
    if ($measured -and $committedPercent -ge 90) { $warnings += 'Committed memory is above 90 percent. Restart and retest before benchmarking.' }
    foreach ($drive in $drives) { if ($drive.free_percent -lt 10) { $warnings += "$($drive.drive) has less than 10 percent free space." } }

    $findings = @(
        [ordered]@{ severity = $(if (-not $measured) { 'verify' } elseif ($pressure) { 'warning' } else { 'ok' }); category = 'Memory'
            title = $(if (-not $measured) { 'Memory pressure was not measured' } elseif ($pressure) { 'Memory pressure needs review' } else { 'No severe memory-pressure threshold crossed' })
            evidence = $(if ($measured) { "$committedPercent% committed; $([math]::Round($availableMb, 0)) MB available." } else { 'Windows memory counters could not be read on this machine.' })
            meaning = 'This is a current Windows memory snapshot, not a RAM stability test.'; next_action = 'Repeat the scan after a clean restart, then capture the same game route three times.'
            rule_id = 'AUDIT-MEMORY-01'; evidence_state = $(if ($measured) { 'measured' } else { 'not_tested' }); source = 'Windows performance counters'; captured_at = $now.ToString('o') },
        [ordered]@{ severity = 'verify'; category = 'Performance'; title = 'Gameplay performance requires a measured capture'; evidence = 'The inventory scan does not run a game benchmark.'
            meaning = 'Hardware identity cannot prove FPS, frame pacing, temperature, or throttling.'; next_action = 'Capture the same 60-90 second route three times and change one variable only.'
            rule_id = 'AUDIT-PERFORMANCE-02'; evidence_state = 'not_tested'; source = 'Frame Truth scan scope disclosure'; captured_at = $now.ToString('o') }
    )
    $defenderStatus = if ($defender) { [ordered]@{ available = $true; reason = "Real-time protection is $(if ($defender.RealTimeProtectionEnabled) { 'on' } else { 'off' }); signatures are $($defender.AntivirusSignatureAge) days old." } } else { [ordered]@{ available = $false; reason = 'Windows Security status could not be read on this machine.' } }

    [ordered]@{
        schema = 'frame-truth-audit-v1'; captured_at = $now.ToString('o'); computer = [Environment]::MachineName
        windows = $(if ($os) { "$($os.Caption) $($os.Version)".Trim() } else { [Environment]::OSVersion.VersionString })
        system = [ordered]@{
            cpu = $(if ($processor) { $processor.Name } else { $env:PROCESSOR_IDENTIFIER })
            cpu_details = [ordered]@{ cores = $processor.NumberOfCores; logical_processors = $(if ($processor) { $processor.NumberOfLogicalProcessors } else { [Environment]::ProcessorCount }); max_clock_mhz = $processor.MaxClockSpeed; manufacturer = $processor.Manufacturer }
            manufacturer = $computer.Manufacturer; model = $computer.Model
            motherboard = [ordered]@{ manufacturer = $board.Manufacturer; product = $board.Product; version = $board.Version }
            bios = [ordered]@{ manufacturer = $bios.Manufacturer; version = $bios.SMBIOSBIOSVersion; release_date = $bios.ReleaseDate }
            memory_modules = $modules; installed_memory_gb = Get-Round $computer.TotalPhysicalMemory 1GB 1
            gpus = $gpus; displays = $gpus; drives = $drives; physical_disks = $disks; physical_disk_health = $diskHealth
            network_adapters = $network; sound_devices = $sound; problem_devices = $problemDevices; battery = $battery
            active_power_plan = $plan; uptime_hours = [math]::Round([Environment]::TickCount64 / 3600000.0, 1)
        }
        games = @($GameProfiles.Keys | ForEach-Object { [ordered]@{ id = $_; name = $GameProfiles[$_].name; supported_action = $GameProfiles[$_].supported_action } })
        top_processes = $topProcesses
        memory = [ordered]@{ available_mb = $availableMb; committed_bytes = $counters.CommittedBytes; commit_limit_bytes = $counters.CommitLimit; commit_percent = $committedPercent; cache_bytes = $counters.CacheBytes; pool_nonpaged_bytes = $counters.PoolNonpagedBytes; pool_paged_bytes = $counters.PoolPagedBytes }
        warnings = $warnings
        reliability = [ordered]@{ window_days = 7; whea_events = $whea; application_crashes = $crashes }
        health = [ordered]@{ defender = $defenderStatus; secure_boot_enabled = $secureBoot; pending_reboot = $pendingReboot; last_windows_hotfix = $hotfix
            temperature_status = 'Unavailable. Frame Truth does not estimate temperatures.'
            limitations = @('A software scan cannot physically inspect parts or guarantee that hardware is healthy.', 'The full scan reads Windows settings and logs but changes nothing.', 'A warning is evidence for a follow-up test, not a final diagnosis.')
            findings = $findings }
        safe_next_action = $(if ($pressure) { 'Restart Windows, scan again, then capture a repeatable game route.' } else { 'Capture a repeatable 60-90 second frame-time trace.' })
    }
}

function Invoke-SupportedAction
{
    if (-not $Game) { throw 'Choose a supported game profile with -Game.' }
    if ($Mode -eq 'Apply' -and -not $ConfirmApply) { throw 'Apply changes Windows settings; run it again with -ConfirmApply.' }
    $gameProfile = $GameProfiles[$Game]
    $previous = Get-ActivePlan
    $changed = $false
    if ($Mode -eq 'Apply')
    {
        if ($PSCmdlet.ShouldProcess("Windows power plan ($($previous.name))", "Switch to the $($gameProfile.name) power plan"))
        {
            # An earlier backup is kept, so applying twice still restores the plan from before.
            if (-not (Test-Path $Backup)) { New-Item -ItemType Directory -Force (Split-Path $Backup) | Out-Null; Set-Content -Path $Backup -Value $previous.guid }
            Set-ActivePlan $gameProfile.power_plan
            $changed = $true
        }
        $message = if ($changed) { "Switched from $($previous.name) to High performance. Restore brings back the plan from before Apply." } else { "Apply would switch from $($previous.name) to High performance and keep $($previous.name) for Restore." }
    }
    else
    {
        if (-not (Test-Path $Backup)) { throw 'There is no saved power plan to restore.' }
        $saved = (Get-Content -Path $Backup -TotalCount 1).Trim()
        if ($PSCmdlet.ShouldProcess("Windows power plan ($($previous.name))", "Restore the saved power plan $saved"))
        {
            Set-ActivePlan $saved
            Remove-Item -Path $Backup
            $changed = $true
        }
        $message = if ($changed) { 'The power plan from before Apply is active again.' } else { "Restore would set the saved power plan $saved again." }
    }
    [ordered]@{
        action = $(if ($WhatIfPreference) { 'preview' } else { $Mode.ToLowerInvariant() }); game = $gameProfile.name; changed = $changed; what_if = [bool]$WhatIfPreference
        previous_plan = $previous.name; active_plan = (Get-ActivePlan).name; message = $message; captured_at = [DateTime]::UtcNow.ToString('o')
    }
}

# The window shows the error output as it is, so a failure prints only its sentence.
try { $result = if ($Mode -eq 'Audit') { Invoke-Audit } else { Invoke-SupportedAction } }
catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
$result | ConvertTo-Json -Depth 8 -Compress
