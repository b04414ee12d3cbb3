# Bootstrap of a PTY terminal: the server starts the shell with -File PtyTerminal.ps1 -BootstrapPipe <name>
# (the secret in $env:PSU_PTY_BOOTSTRAP_SECRET). It connects back through the pipe, takes the terminal's
# environment (module path, modules, variables, security context), reports ready and leaves the user at the
# prompt; a job debugger console instead relays each typed line to the server until the job finishes.
param(
    [Parameter(Mandatory)]
    [string]$BootstrapPipe
)

if (-not ('PowerShellUniversal.Host.PtyBootstrap' -as [type])) {
    Add-Type -Path ([System.IO.Path]::Combine($PSScriptRoot, '..', '..', 'Hosts', '7.5', 'PowerShellUniversal.Host.dll'))
}

$Bootstrap = [PowerShellUniversal.Host.PtyBootstrap]::new($BootstrapPipe)
$Configuration = $Bootstrap.Configuration
$Environment = $Configuration.Environment.Environment

if ($Environment.PSModulePath) {
    $env:PSModulePath = (@($Environment.PSModulePath | Where-Object { $_ }) + $env:PSModulePath) -join [System.IO.Path]::PathSeparator
}

foreach ($Module in @($Environment.Modules | Where-Object { $_ })) {
    Import-Module -Name $Module -Global
}

# Values starting with '<' are CLIXML; variables kept in a vault carry no value here.
foreach ($Variable in @($Configuration.Environment.Variables | Where-Object { $_.Name -and -not $_.Vault })) {
    $Value = $Variable.Value
    if ($Value -and $Value.StartsWith('<')) {
        try { $Value = [System.Management.Automation.PSSerializer]::Deserialize($Value) } catch { }
    }
    Set-Variable -Name $Variable.Name -Value $Value -Scope Global
}

Set-Variable -Name SecurityContext -Value $Configuration.SecurityContext -Scope Global
Remove-Variable -Name Module, Variable, Value, Environment -ErrorAction Ignore

$Bootstrap.Ready()

if ($Configuration.Debugger) {
    try {
        $Reply = $Bootstrap.Debug('', $true)
        while (-not $Reply.Finished) {
            [Console]::Write($Reply.Output)
            $Reply = $Bootstrap.Debug([Console]::ReadLine(), $false)
            if (-not $Reply.Finished) {
                [Console]::Write($Reply.Output)
                $Reply = $Bootstrap.Debug('', $true)
            }
        }
        [Console]::Write($Reply.Output)
    }
    finally {
        $Bootstrap.Dispose()
    }
}
