# Opens this server's LED player (/player) full screen, as a kiosk window of a Chromium-based browser on a
# monitor other than the primary one (the one wired to the LED processor). Started by "Open player" on the
# dashboard (Home.2.razor.cs, LaunchPlayer) from the app folder. The player window closes with Ctrl+Shift+Q.
param(
    [int]$Region,
    [switch]$OneToOne
)
$ErrorActionPreference = 'Stop'

# The server's address from the app's own settings (appsettings.json beside this script).
$settings = Get-Content -Raw (Join-Path $PSScriptRoot 'appsettings.json') | ConvertFrom-Json
$base = (($settings.Urls -split ';')[0]).TrimEnd('/') -replace '://(\*|\+|0\.0\.0\.0)', '://localhost'
$url = "$base/player?display=$Region"
if ($OneToOne) { $url += '&fit=false' }   # 1:1 pixels for the LED processor

# The first monitor that is not the primary one.
Add-Type -AssemblyName System.Windows.Forms
$screen = [System.Windows.Forms.Screen]::AllScreens | Where-Object { -not $_.Primary } | Select-Object -First 1
if (-not $screen) { throw 'No second monitor found.' }
$b = $screen.Bounds

# Edge (always on Windows), else Chrome.
$browser = @(
    "${env:ProgramFiles(x86)}\Microsoft\Edge\Application\msedge.exe",
    "$env:ProgramFiles\Microsoft\Edge\Application\msedge.exe",
    "$env:ProgramFiles\Google\Chrome\Application\chrome.exe",
    "$env:LOCALAPPDATA\Google\Chrome\Application\chrome.exe"
) | Where-Object { Test-Path $_ } | Select-Object -First 1
if (-not $browser) { throw 'No Chromium-based browser (Edge or Chrome) found.' }

# A profile of its own, so the kiosk window is a new browser process placed on that monitor.
$userData = Join-Path $env:LOCALAPPDATA "LedPlayMeter\player-$Region"
Start-Process -FilePath $browser -ArgumentList @(
    '--kiosk', $url, "--user-data-dir=`"$userData`"", '--no-first-run',
    "--window-position=$($b.X),$($b.Y)", "--window-size=$($b.Width),$($b.Height)"
)
