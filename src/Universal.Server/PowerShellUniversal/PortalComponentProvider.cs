/*
 * Supplies a fixed catalog of four built-in portal components, each with named, typed properties,
 * and tells whether a component instance is one of them. GetBuiltInComponents builds the catalog
 * from scratch on every call. IsBuiltInComponent scans that catalog and compares only the Name, so
 * the component names below act as identifiers. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PowerShellUniversal
{
    /// <summary>
    /// Static helper with no fields, so callers need no setup or call order.
    /// </summary>
    public static class PortalComponentProvider
    {
        /// <summary>
        /// An instance counts as built-in when its Name exactly equals one catalog name; string ==
        /// is ordinal and case-sensitive, so "script form" does not match "Script Form". A null
        /// Name matches nothing, because all four catalog names are non-null.
        /// </summary>
        public static bool IsBuiltInComponent(PortalComponentInstance portalComponentInstance)
        {
            // Any stops at the first match, but the whole catalog array is still rebuilt on each
            // call.
            return GetBuiltInComponents().Any(x => x.Name == portalComponentInstance.Name);
        }
        /// <summary>
        /// Each call returns newly constructed component and property objects, so changes a caller
        /// makes to one result do not show up in later results.
        /// </summary>
        public static IEnumerable<PortalComponent> GetBuiltInComponents()
        {
            // The array holds four components in a fixed order: form, table, line chart and pie
            // chart.
            return new[] {
                new PortalComponent()
                {
                    // Renaming a component changes which existing instances IsBuiltInComponent
                    // reports as built-in.
                    Name = "Script Form",
                    Description = "A form that can be used to execute PowerShell scripts.",
                    Properties = new List<PortalComponentProperty>()
                    {
                        new PortalComponentProperty()
                        {
                            // Type holds a type name as a string; script-bound properties use
                            // "PowerShellUniversal.Script", and plain text inputs use "string".
                            Name = "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script to execute."
                        }
                    }
                },
                new PortalComponent()
                {
                    Name = "Script Table",
                    Description = "A table that displays the last run of a script.",
                    Properties = new List<PortalComponentProperty>()
                    {
                        new PortalComponentProperty()
                        {
                            // Every component lists its Script property first.
                            Name = "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script that provides the data."
                        }
                    }
                },
                new PortalComponent()
                {
                    Name = "Script Line Chart",
                    Description = "A line chart that displays the last run of a script.",
                    Properties = new List<PortalComponentProperty>()
                    {
                        new PortalComponentProperty()
                        {
                            // The line chart has five properties; Series names a data property
                            // whose values split the data into separate lines.
                            Name = "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script that provides the data."
                        },
                        new PortalComponentProperty()
                        {
                            Name = "XProperty",
                            Type = "string",
                            Description = "The property name of the X axis."
                        },
                        new PortalComponentProperty()
                        {
                            Name = "YProperty",
                            Type = "string",
                            Description = "The property name of the Y axis."
                        },
                        new PortalComponentProperty()
                        {
                            Name = "Series",
                            Type = "string",
                            Description = "The property name of the series for multiple lines."
                        },
                        new PortalComponentProperty()
                        {
                            Name = "Title",
                            Type = "string",
                            Description = "A title for the chart."
                        }
                    }
                },
                new PortalComponent()
                {
                    Name = "Script Pie Chart",
                    Description = "A pie chart that displays the last run of a script.",
                    Properties = new List<PortalComponentProperty>()
                    {
                        new PortalComponentProperty()
                        {
                            // These property names contain spaces, unlike the line chart's
                            // XProperty and YProperty.
                            Name = "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script that provides the data."
                        },
                        new PortalComponentProperty()
                        {
                            Name = "Category Property",
                            Type = "string",
                            Description = "The property name of the category."
                        },
                        new PortalComponentProperty()
                        {
                            Name = "Value Property",
                            Type = "string",
                            Description = "The property name of the value."
                        },
                    }
                },
            };
        }
    }
}
