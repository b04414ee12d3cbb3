namespace Daldevel.PowerShellUniversal.Admin;

/// <summary>
/// The kind of value a portal XAML input control binds to. PortalXamlValidator assigns it per
/// bound input, and the portal runtime checks each submitted value against it.
/// </summary>
public enum PortalXamlInputType
{
    Text,
    Boolean,
    Number,
    Selection,
    /// <summary>The name the portal runtime reads for a selection input.</summary>
    Choice = Selection,
}
