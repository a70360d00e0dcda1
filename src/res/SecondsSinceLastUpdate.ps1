# Prints the whole seconds since the newest successful Windows Update history entry, or a status
# code that the sensor turns into a warning: -2 when the history is empty, -3 when none of the
# newest 10,000 entries succeeded.
$searcher = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
$count = $searcher.GetTotalHistoryCount()
if ($count -eq 0)
{
    -2
    return
}

# The agent returns the entries newest first, so the first success is the newest.
$lastSuccess = $searcher.QueryHistory(0, [Math]::Min($count, 10000)) | Where-Object { $_.ResultCode -eq 2 } | Select-Object -First 1
if ($null -eq $lastSuccess)
{
    -3
    return
}

[long][Math]::Floor(((Get-Date).ToUniversalTime() - $lastSuccess.Date.ToUniversalTime()).TotalSeconds)
