# JalsaTia_Uninstall.ps1 - embedded in "JalsaTia Uninstaller.exe", which runs it and reads back
# the KEY=VALUE lines it leaves in the file named by $env:JALSATIA_RESULT.
# Removes the Rennono apps and their leftovers. A synced-documents folder (one that holds a
# .jalsatia file) is never removed, only reported. Written for Windows PowerShell 5.1.
param(
    [switch]$WhatIf,
    [switch]$Yes,
    [switch]$NoSearch,
    [ValidateSet('Drive', 'Fusion', 'Accelerator', 'All')][string[]]$Product = @('Drive', 'Fusion'),
    [switch]$KeepSessions,
    [string[]]$SearchPath
)

# -Product value = the folder, process and exe name, and the name shown for it.
$apps = @{
    Drive       = @('JalsaTia Drive', 'JalsaTia (CORE)')
    Fusion      = @('JalsaTia Fusion', 'JalsaTia (DEMS)')
    Accelerator = @('Rennono Accelerator', 'Rennono Accelerator (CORE)')
}
if ($Product -contains 'All') { $Product = @('Drive', 'Fusion', 'Accelerator') }

$items = New-Object System.Collections.ArrayList
$listed = @{}

function Add-Found($kind, $what, $where, $path) {
    if ($listed.ContainsKey($where)) { return } # the drive search finds some places again
    $listed[$where] = $true
    if (-not $path) { $path = $where }
    [void]$items.Add([pscustomobject]@{ Kind = $kind; What = $what; Where = $where; Path = $path })
}

function Add-Path($what, $path) {
    if ($path -and (Test-Path -LiteralPath $path)) { Add-Found 'path' $what $path }
}

# A path below a Windows folder variable; none where the variable is not set.
function Under($var) {
    $base = [Environment]::GetEnvironmentVariable($var)
    if ($base) { [IO.Path]::GetFullPath([IO.Path]::Combine([string[]](@($base) + $args))).TrimEnd('\', '/') }
}

function Save-Result {
    if (-not $env:JALSATIA_RESULT) { return }
    $lines = @(('Found=' + [int]($items.Count -gt 0)), ('Searched=' + [int](-not $NoSearch)))
    foreach ($it in $items) { if ($it.Kind -eq 'data') { $lines += 'Data=' + $it.Where } }
    [IO.File]::WriteAllLines($env:JALSATIA_RESULT, [string[]]$lines)
}

$names = @($Product | ForEach-Object { $apps[$_][1] }) -join ', '
Write-Host ''
Write-Host ('  Looking for ' + $names + '...')

# Running programs first: their files cannot be deleted while they run.
foreach ($p in $Product) {
    foreach ($proc in (Get-Process -Name $apps[$p][0] -ErrorAction SilentlyContinue)) {
        Add-Found 'process' ('running ' + $apps[$p][1]) ('process ' + $proc.Id) $proc.Id
    }
}
$jalsaTia = ($Product -contains 'Drive') -or ($Product -contains 'Fusion')
if ($jalsaTia) {
    $svc = $null
    try { $svc = Get-Service -Name JalsaTiaSvc -ErrorAction Stop } catch { }
    if ($svc) { Add-Found 'service' 'JalsaTia service' 'JalsaTiaSvc' }
}

$uninstallKeys = @('HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall',
    'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall',
    'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall')
$entries = @(Get-ChildItem -Path $uninstallKeys -ErrorAction SilentlyContinue)

foreach ($p in $Product) {
    $f = $apps[$p][0]; $shown = $apps[$p][1]
    Add-Path ($shown + ' program') (Under 'LOCALAPPDATA' 'Programs' $f)
    Add-Path ($shown + ' program') (Under 'ProgramFiles' 'Rennono' $f)
    Add-Path ($shown + ' program') (Under 'ProgramFiles(x86)' 'Rennono' $f)
    foreach ($key in $entries) {
        $e = Get-ItemProperty -LiteralPath $key.PSPath
        if ("$($e.DisplayName)" -notlike "$f*") { continue }
        Add-Path ($shown + ' program') "$($e.InstallLocation)".TrimEnd('\')
        if ($e.WindowsInstaller -eq 1) { Add-Found 'msi' ($shown + ' Windows Installer package') $key.PSChildName }
        Add-Found 'path' ($shown + ' uninstall entry') $key.Name ('Registry::' + $key.Name)
    }
    $lnk = $f + '.lnk'
    Add-Path ($shown + ' shortcut') (Under 'APPDATA' 'Microsoft' 'Windows' 'Start Menu' 'Programs' $lnk)
    Add-Path ($shown + ' shortcut') (Under 'ProgramData' 'Microsoft' 'Windows' 'Start Menu' 'Programs' $lnk)
    Add-Path ($shown + ' shortcut') (Under 'USERPROFILE' 'Desktop' $lnk)
    Add-Path ($shown + ' shortcut') (Under 'PUBLIC' 'Desktop' $lnk)
    Add-Path ($shown + ' local database') (Under 'LOCALAPPDATA' 'Rennono' $f)
    if (-not $KeepSessions) { Add-Path ($shown + ' saved sign-ins') (Under 'APPDATA' 'Rennono' $f) }
}

if ($jalsaTia) {
    foreach ($key in (Get-ChildItem -Path 'Registry::HKEY_CLASSES_ROOT' -ErrorAction SilentlyContinue)) {
        if ($key.PSChildName -like 'jalsatia*') {
            Add-Found 'path' 'JalsaTia link handler or file type' $key.Name ('Registry::' + $key.Name)
        }
    }
    Add-Path 'JalsaTia machine-wide data' (Under 'ProgramData' 'JalsaTia')
}

$docsWhat = 'JalsaTia synced documents (kept, never deleted)'
function Test-Documents($dir) { [IO.Directory]::GetFiles($dir, '*.jalsatia').Length -gt 0 }

# The user's own folder of each app is looked at even when the drive search is skipped.
$byName = @{}
foreach ($p in $Product) {
    $byName[$apps[$p][0]] = $apps[$p][1]
    $mine = Under 'USERPROFILE' $apps[$p][0]
    if ($mine -and (Test-Path -LiteralPath $mine) -and (Test-Documents $mine)) { Add-Found 'data' $docsWhat $mine }
}

if (-not $NoSearch) {
    $roots = $SearchPath
    if (-not $roots) { $roots = @([IO.DriveInfo]::GetDrives() | Where-Object { $_.DriveType -eq 'Fixed' -and $_.IsReady } | ForEach-Object { $_.RootDirectory.FullName }) }
    $stack = New-Object System.Collections.Stack
    foreach ($r in $roots) {
        Write-Host ('  Searching ' + $r + ' ...')
        $stack.Push((New-Object IO.DirectoryInfo ([IO.Path]::GetFullPath($r))))
        while ($stack.Count) {
            $dir = $stack.Pop()
            $full = $dir.FullName
            try {
                if (Test-Documents $full) { Add-Found 'data' $docsWhat $full; continue }
                $shown = $byName[$dir.Name]
                if ($shown -and (Test-Path -LiteralPath ([IO.Path]::Combine($full, $dir.Name + '.exe')))) {
                    Add-Found 'path' ('copy of ' + $shown) $full
                }
                foreach ($sub in $dir.GetDirectories()) {
                    # Links and junctions lead back into folders searched already.
                    if (-not ($sub.Attributes -band [IO.FileAttributes]::ReparsePoint)) { $stack.Push($sub) }
                }
            } catch { } # unreadable, or gone while the search ran
        }
    }
}

Write-Host ''
if ($items.Count -eq 0) {
    Write-Host ('  Nothing of ' + $names + ' was found.')
    Save-Result
    exit 0
}
Write-Host '  Found:'
foreach ($it in $items) { Write-Host ('    ' + $it.What + ': ' + $it.Where) }
$remove = @($items | Where-Object { $_.Kind -ne 'data' })
$docs = @($items | Where-Object { $_.Kind -eq 'data' } | ForEach-Object { $_.Where })
Write-Host ''
if ($WhatIf -or $remove.Count -eq 0) {
    if ($WhatIf) { Write-Host '  -WhatIf: nothing was changed.' } else { Write-Host '  Nothing to remove.' }
    Save-Result
    exit 0
}
if (-not $Yes) {
    $answer = Read-Host '  Type delete to remove everything listed above (anything else cancels)'
    if ("$answer".Trim() -ne 'delete') {
        Write-Host '  Cancelled - nothing was changed.'
        Save-Result
        exit 0
    }
}

$failed = 0
foreach ($it in $remove) {
    try {
        switch ($it.Kind) {
            'process' { Stop-Process -Id $it.Path -Force -ErrorAction Stop }
            'service' {
                Stop-Service -Name JalsaTiaSvc -Force -ErrorAction SilentlyContinue
                $out = sc.exe delete JalsaTiaSvc
                if ($LASTEXITCODE) { throw ('sc.exe delete: ' + ($out -join ' ')) }
            }
            'msi' {
                $msi = Start-Process msiexec.exe -ArgumentList ('/x ' + $it.Where + ' /qn /norestart') -Wait -PassThru
                if ($msi.ExitCode -ne 0 -and $msi.ExitCode -ne 3010) { throw ('msiexec ended with ' + $msi.ExitCode) }
            }
            default {
                foreach ($d in $docs) {
                    if ($d.StartsWith($it.Path + [IO.Path]::DirectorySeparatorChar)) { throw ('it holds your documents: ' + $d) }
                }
                # msiexec may have taken it away already.
                if (Test-Path -LiteralPath $it.Path) { Remove-Item -LiteralPath $it.Path -Recurse -Force -ErrorAction Stop }
            }
        }
        Write-Host ('  removed  ' + $it.What + ': ' + $it.Where)
    } catch {
        $failed++
        Write-Host ('  FAILED   ' + $it.What + ': ' + $it.Where + ' - ' + $_.Exception.Message) -ForegroundColor Red
    }
}
Write-Host ''
if ($failed) { Write-Host ('  ' + $failed + ' item(s) could not be removed.') } else { Write-Host '  Done.' }
Save-Result
exit [int]($failed -gt 0)
