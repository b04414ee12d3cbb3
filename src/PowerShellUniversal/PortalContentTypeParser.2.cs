/*
 * Turns a portal type name into its PortalContentType value, matching Blazor or Avalonia in any
 * letter case and rejecting all other names.
 */
using System;

namespace PowerShellUniversal
{
    internal static class PortalContentTypeParser
    {
        public static PortalContentType Parse(string value)
        {
            if (string.Equals(value, nameof(PortalContentType.Blazor), StringComparison.OrdinalIgnoreCase))
            {
                return PortalContentType.Blazor;
            }

            if (string.Equals(value, nameof(PortalContentType.Avalonia), StringComparison.OrdinalIgnoreCase))
            {
                return PortalContentType.Avalonia;
            }

            // Null, empty or unknown input ends up here; for example, "wpf" throws with the
            // message "Unsupported portal type 'wpf'."
            throw new ArgumentException($"Unsupported portal type '{value}'.", nameof(value));
        }
    }
}
