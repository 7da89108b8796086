# Stand-in for the Exchange management snap-in (Microsoft.Exchange.Management.PowerShell.Admin) and
# the Exchange server behind it, which can't be had here. The RunspaceConfiguration stand-in imports
# this module in place of the snap-in. It defines just the commands that ps_calls runs, and they
# answer from the data file exchange.json beside it, or from the file that the environment variable
# PS_EXEC_EXCHANGE_DATA names.

$data_file = if ($env:PS_EXEC_EXCHANGE_DATA) { $env:PS_EXEC_EXCHANGE_DATA } else { Join-Path $PSScriptRoot 'exchange.json' }
$exchange = Get-Content -Raw -LiteralPath $data_file | ConvertFrom-Json

# Writes a PowerShell error naming what was not found, and returns nothing.
function not_found([string]$kind, [string]$identity)
{
    Write-Error -Message "The $kind '$identity' couldn't be found." -Category ObjectNotFound -TargetObject $identity
}

function mailbox_statistics($mailbox)
{
    [pscustomobject]@{
        DisplayName = $mailbox.DisplayName; LegacyDN = $mailbox.LegacyDN; TotalItemSize = $mailbox.TotalItemSize
        ItemCount = $mailbox.ItemCount; IsArchiveMailbox = $mailbox.IsArchiveMailbox; MailboxGuid = $mailbox.MailboxGuid
        Database = $mailbox.Database
    }
}

function Get-MailboxDatabase([string]$Identity)
{
    $found = @($exchange.databases | Where-Object { $_.Name -like $Identity })
    if ($found.Count -eq 0) { return not_found 'mailbox database' $Identity }
    $found | ForEach-Object { [pscustomobject]@{ Name = $_.Name; GUID = $_.GUID; Recovery = $_.Recovery } }
}

function Get-Mailbox([string]$Identity)
{
    $found = @($exchange.mailboxes | Where-Object { $_.Name -eq $Identity -or $_.DisplayName -eq $Identity })
    if ($found.Count -eq 0) { return not_found 'mailbox' $Identity }
    $found | ForEach-Object { [pscustomobject]@{ Name = $_.Name; DisplayName = $_.DisplayName; Database = $_.Database } }
}

function Get-MailboxStatistics([string]$Identity, [string]$Database)
{
    if ($Database)
    {
        if (-not ($exchange.databases | Where-Object { $_.Name -eq $Database })) { return not_found 'mailbox database' $Database }
        $found = @($exchange.mailboxes | Where-Object { $_.Database -eq $Database })
    }
    else
    {
        $found = @($exchange.mailboxes | Where-Object { $_.Name -eq $Identity -or $_.DisplayName -eq $Identity -or $_.LegacyDN -eq $Identity -or $_.MailboxGuid -eq $Identity })
        if ($found.Count -eq 0) { return not_found 'mailbox' $Identity }
    }
    $found | ForEach-Object { mailbox_statistics $_ }
}

function New-MailboxRestoreRequest([string]$SourceDatabase, [string]$SourceStoreMailbox, [string]$TargetMailbox, [string]$TargetRootFolder, [switch]$AllowLegacyDNMismatch)
{
    if (-not ($exchange.databases | Where-Object { $_.Name -eq $SourceDatabase })) { return not_found 'mailbox database' $SourceDatabase }
    $store = @($exchange.mailboxes | Where-Object { $_.Database -eq $SourceDatabase -and ($_.DisplayName -eq $SourceStoreMailbox -or $_.LegacyDN -eq $SourceStoreMailbox -or $_.MailboxGuid -eq $SourceStoreMailbox) })
    if ($store.Count -eq 0) { return not_found "store mailbox in database '$SourceDatabase'," $SourceStoreMailbox }
    if (-not ($exchange.mailboxes | Where-Object { $_.Name -eq $TargetMailbox -or $_.DisplayName -eq $TargetMailbox })) { return not_found 'mailbox' $TargetMailbox }
    [pscustomobject]@{
        Name = "$TargetMailbox\MailboxRestore"; SourceDatabase = $SourceDatabase; SourceStoreMailbox = $SourceStoreMailbox
        TargetMailbox = $TargetMailbox; TargetRootFolder = $TargetRootFolder; Status = 'Queued'
    }
}

function Get-ClusteredMailboxServerStatus
{
    $exchange.clusters | ForEach-Object { [pscustomobject]@{ Identity = $_.Identity; OperationalMachines = [string[]]$_.OperationalMachines } }
}

function Get-OwaVirtualDirectory([string]$Server)
{
    $found = @($exchange.owaVirtualDirectories | Where-Object { $_.Server -eq $Server })
    if ($found.Count -eq 0) { return not_found 'OWA virtual directory of server' $Server }
    $found | ForEach-Object { [pscustomobject]@{ Server = $_.Server; InternalUrl = [uri]$_.InternalUrl } }
}

Export-ModuleMember -Function *-*
