# Stand-in for the SelviVo scanner script, which is not part of this source: it only takes what
# the launcher passes, a command, an -Open switch and the remaining arguments as they come.
param(
    [Parameter(Position = 0)][string]$Command,
    [switch]$Open,
    [Parameter(ValueFromRemainingArguments = $true)][string[]]$Rest
)

if ($Command -ne 'scan') {
    Write-Error "unknown command: $Command"
    exit 2
}

$report = Join-Path $PWD 'report.html'
Set-Content -Path $report -Value $Rest
$Rest
"Report: $report"
if ($Open) { "Opening $report" }
exit 0
