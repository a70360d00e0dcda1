$isDebugMode = $false;
# Prints the software updates as one item, base64 of the UTF-16 CLIXML of the array, which the
# sensor decodes. The debug line, when switched on, comes first, so the payload is then the second
# of two items.
$searcher = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
$updates = @($searcher.Search("Type='Software'").Updates | Select-Object Title, MsrcSeverity, IsInstalled, IsHidden)
if ($isDebugMode)
{
    "Found $($updates.Count) software updates."
}

[Convert]::ToBase64String([System.Text.Encoding]::Unicode.GetBytes([System.Management.Automation.PSSerializer]::Serialize($updates)))
