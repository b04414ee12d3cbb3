/*
 * Holds a PowerShell script that runs as a pipeline over formatting records. It turns table-shaped
 * records into compact JSON lines, each prefixed with the caller's frame prefix, and writes every
 * other object out unchanged.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Converts PowerShell formatting records into serializable payloads for notebook stream messages.
/// </summary>
internal static class NotebookOutputFormatter
{
    /// <summary>
    /// State in $inTable starts at a FormatStartData that has tableColumnInfoList and emits Start
    /// with headers and column alignments. Each header is blank when hideHeader is set, otherwise
    /// the column label, or else the property name. Inside a table, FormatEntryData emits a Row of
    /// property values, or a Text message when there is no field list and the collected text is
    /// non-empty. GroupStartData and GroupEndData emit Group markers, and FormatEndData emits End
    /// and closes the table. A leading "Deserialized." is stripped from the type name so
    /// deserialized records match too. Get-NotebookFormatText gathers text, propertyValue or nested
    /// formatValueList entries recursively.
    /// </summary>
    internal const string Script = """
param([string]$framePrefix)
begin {
    $inTable = $false
    function Write-NotebookFormat($data) {
        $framePrefix + (Microsoft.PowerShell.Utility\ConvertTo-Json -InputObject $data -Depth 6 -Compress)
    }
    function Get-NotebookFormatText($entry) {
        if ($null -eq $entry) { return }
        if ($entry.PSObject.Properties['text']) { $entry.text }
        elseif ($entry.PSObject.Properties['propertyValue']) { $entry.propertyValue }
        elseif ($entry.PSObject.Properties['formatValueList']) {
            foreach ($value in $entry.formatValueList) { Get-NotebookFormatText $value }
        }
    }
}
process {
    $record = $_
    if ($null -eq $record) { return }
    $kind = $record.PSTypeNames[0] -replace '^Deserialized\.', ''
    if ($kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.FormatStartData' -and
        $record.shapeInfo.PSObject.Properties['tableColumnInfoList']) {
        $inTable = $true
        Write-NotebookFormat @{
            Kind = 'Start'
            Headers = @(
                foreach ($column in $record.shapeInfo.tableColumnInfoList) {
                    if ($record.shapeInfo.hideHeader) { '' }
                    elseif ($null -ne $column.label) { [string]$column.label }
                    else { [string]$column.propertyName }
                }
            )
            Alignments = @($record.shapeInfo.tableColumnInfoList | ForEach-Object alignment)
        }
    }
    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.FormatEntryData') {
        if ($record.formatEntryInfo.PSObject.Properties['formatPropertyFieldList']) {
            Write-NotebookFormat @{
                Kind = 'Row'
                Values = @($record.formatEntryInfo.formatPropertyFieldList | ForEach-Object propertyValue)
            }
        }
        else {
            $text = (Get-NotebookFormatText $record.formatEntryInfo) -join ''
            if ($text.Length -gt 0) {
                Write-NotebookFormat @{
                    Kind = 'Text'
                    Text = $text
                }
            }
        }
    }
    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.GroupStartData') {
        Write-NotebookFormat @{
            Kind = 'Group'
            Text = ((Get-NotebookFormatText $record.groupingEntry) -join '').Trim()
        }
    }
    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.GroupEndData') {
        Write-NotebookFormat @{ Kind = 'Group'; Text = '' }
    }
    elseif ($inTable -and $kind -eq 'Microsoft.PowerShell.Commands.Internal.Format.FormatEndData') {
        $inTable = $false
        Write-NotebookFormat @{ Kind = 'End' }
    }
    else {
        $record
    }
}
""";
}
