# Sanity H.U.D. hardware report: what this PC is built from, read with Get-CimInstance.
# Nothing personal: no files, passwords, browsing, IP or MAC addresses, user name, PC name or serial numbers.
# Runs in Windows PowerShell 5.1 and PowerShell 7. ReportForm runs it with -OutFile and -NoOpen.
param(
    [string]$OutFile = (Join-Path ([System.IO.Path]::GetTempPath()) 'FenteTor-Hardware-Report.txt'),
    [switch]$NoOpen
)

$lines = New-Object System.Collections.Generic.List[string]
$lines.Add('Sanity H.U.D. hardware report')
$lines.Add('Made ' + (Get-Date -Format 'yyyy-MM-dd HH:mm'))

function Part([string]$title, [scriptblock]$read) {
    $lines.Add('')
    $lines.Add('==== ' + $title + ' ' + ('=' * [Math]::Max(0, 60 - $title.Length)))
    # A part that can't be read says so, and the rest goes on.
    try { foreach ($l in @(& $read)) { $lines.Add('  ' + $l) } }
    catch { $lines.Add('  (could not read: ' + ($_.Exception.Message -split "`r?`n")[0] + ')') }
}

function GB($bytes) { if ($bytes) { '{0:0.#} GB' -f ($bytes / 1GB) } else { '-' } }

Part 'WINDOWS' {
    $os = Get-CimInstance Win32_OperatingSystem -ErrorAction Stop
    "$($os.Caption)  version $($os.Version)  build $($os.BuildNumber)  $($os.OSArchitecture)"
}
Part 'CPU' {
    foreach ($c in Get-CimInstance Win32_Processor -ErrorAction Stop) {
        "$($c.Name.Trim())  $($c.NumberOfCores) cores / $($c.NumberOfLogicalProcessors) threads  max $($c.MaxClockSpeed) MHz"
    }
}
Part 'MOTHERBOARD AND BIOS' {
    $b = Get-CimInstance Win32_BaseBoard -ErrorAction Stop
    "Board: $($b.Manufacturer) $($b.Product)"
    $bios = Get-CimInstance Win32_BIOS -ErrorAction Stop
    "BIOS: $($bios.Manufacturer) $($bios.SMBIOSBIOSVersion)  $($bios.ReleaseDate)"
}
Part 'MEMORY MODULES' {
    foreach ($m in Get-CimInstance Win32_PhysicalMemory -ErrorAction Stop) {
        "$($m.DeviceLocator)  $(GB $m.Capacity)  $($m.ConfiguredClockSpeed) MT/s  $($m.Manufacturer) $("$($m.PartNumber)".Trim())"
    }
}
Part 'GRAPHICS' {
    foreach ($v in Get-CimInstance Win32_VideoController -ErrorAction Stop) {
        "$($v.Name)  driver $($v.DriverVersion) ($($v.DriverDate))  $($v.CurrentHorizontalResolution) x $($v.CurrentVerticalResolution)"
    }
}
Part 'DRIVES' {
    foreach ($d in Get-CimInstance -Namespace root/Microsoft/Windows/Storage -ClassName MSFT_PhysicalDisk -ErrorAction Stop) {
        $bus = @{ 3 = 'ATA'; 7 = 'USB'; 8 = 'RAID'; 10 = 'SAS'; 11 = 'SATA'; 12 = 'SD'; 17 = 'NVMe' }[[int]$d.BusType]
        $media = @{ 3 = 'HDD'; 4 = 'SSD'; 5 = 'SCM' }[[int]$d.MediaType]
        $health = @{ 0 = 'Healthy'; 1 = 'Warning'; 2 = 'Unhealthy' }[[int]$d.HealthStatus]
        "$($d.FriendlyName)  bus $(if ($bus) { $bus } else { $d.BusType })  $(if ($media) { $media } else { 'media unknown' })  $(GB $d.Size)  health $(if ($health) { $health } else { 'unknown' })"
    }
}
Part 'DISPLAYS' {
    foreach ($m in Get-CimInstance -Namespace root/wmi -ClassName WmiMonitorID -ErrorAction Stop) {
        $name = -join ($m.UserFriendlyName | Where-Object { $_ -ne 0 } | ForEach-Object { [char]$_ })
        $maker = -join ($m.ManufacturerName | Where-Object { $_ -ne 0 } | ForEach-Object { [char]$_ })
        "$maker $name".Trim()
    }
    foreach ($v in Get-CimInstance Win32_VideoController -ErrorAction Stop) {
        if ($v.CurrentHorizontalResolution) { "Desktop: $($v.CurrentHorizontalResolution) x $($v.CurrentVerticalResolution) at $($v.CurrentRefreshRate) Hz" }
    }
}

$lines.Add('')
$lines.Add('---- end of hardware script section ----')
[System.IO.File]::WriteAllLines($OutFile, $lines, (New-Object System.Text.UTF8Encoding($false)))
if (-not $NoOpen) { Start-Process notepad.exe -ArgumentList "`"$OutFile`"" }
