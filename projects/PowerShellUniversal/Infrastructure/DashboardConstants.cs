namespace UniversalDashboard;

/// <summary>
/// Names of the PowerShell variables that the dashboard and job runspaces set and that endpoints
/// and cmdlets read back.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Holds the <see cref="Interfaces.IEndpointService"/> that registers new endpoints.
    /// </summary>
    public const string EndpointService = "EndpointService";

    public const string SessionId = "SessionId";

    public const string PageId = "PageId";

    /// <summary>
    /// Holds the JobSource that jobs started from this runspace are recorded with.
    /// </summary>
    public const string JobSourceVariable = "PSUJobSource";

    /// <summary>
    /// The parameters PowerShell adds to every advanced script (Verbose, ErrorAction, WhatIf...);
    /// they are no parameters of the script itself.
    /// </summary>
    public static readonly string[] BuiltInParameters = System.Management.Automation.PSCmdlet.CommonParameters.Concat(System.Management.Automation.PSCmdlet.OptionalCommonParameters).ToArray();
}
