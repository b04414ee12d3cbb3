/*
 * Turns a text value into a PortalContentType by comparing it with the names of the Blazor and
 * Avalonia members ignoring case, so "blazor" and "AVALONIA" both parse. Any other value is
 * rejected with an ArgumentException that names the value and the parameter.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace PowerShellUniversal{
    internal static class PortalContentTypeParser
    {
        public static PortalContentType Parse( string value )
        {
            if( StringExtensions.EqualsIgnoreCase( value, PortalContentType.Blazor.ToString() ) )
            {
                return PortalContentType.Blazor;
            }

            if( StringExtensions.EqualsIgnoreCase( value, PortalContentType.Avalonia.ToString() ) )
            {
                return PortalContentType.Avalonia;
            }

            throw new ArgumentException( $"Unsupported portal type '{value}'.", nameof( value ) );
        }
    }
}
