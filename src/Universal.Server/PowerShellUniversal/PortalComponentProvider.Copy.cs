/*
 * Defines the fixed catalogue of built-in portal components and checks whether a component
 * instance is one of them by name. There are four script-driven widgets: a form, a table, a line
 * chart and a pie chart, each with the named, typed properties an instance can set. The catalogue
 * is rebuilt on every call, so the lookup and the listing always agree and no state is shared
 * between callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerShellUniversal
{
    public static class PortalComponentProvider
    {
        /// <summary>
        /// Matches only on Name with string ==, which is ordinal and case-sensitive: an instance
        /// named "script form" is not built-in, while "Script Form" is. Returns false when no
        /// catalogue entry matches.
        /// </summary>
        public static bool IsBuiltInComponent(PortalComponentInstance portalComponentInstance)
        {
            return GetBuiltInComponents().Any(x => x.Name == portalComponentInstance.Name);
        }

        public static IEnumerable<PortalComponent> GetBuiltInComponents()
        {
            // A new array and new property lists are created on each call, so a caller that edits
            // the returned components does not change what later callers see.
            return new []{
                new PortalComponent {
                    Name = "Script Form",
                    Description = "A form that can be used to execute PowerShell scripts.",
                    Properties = new List<PortalComponentProperty> {
                        new PortalComponentProperty {
                            // Every component carries a property named Script whose Type is the
                            // string PowerShellUniversal.Script rather than a primitive type name.
                            Name= "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script to execute."
                        }
                    }
                },
                new PortalComponent {
                    Name = "Script Table",
                    Description = "A table that displays the last run of a script.",
                    Properties = new List<PortalComponentProperty> {
                        new PortalComponentProperty {
                            Name= "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script that provides the data."
                        }
                    }
                },
                new PortalComponent {
                    Name = "Script Line Chart",
                    Description = "A line chart that displays the last run of a script.",
                    Properties = new List<PortalComponentProperty> {
                        new PortalComponentProperty {
                            // The line chart adds four string properties that name fields in the
                            // script's output: the X axis, the Y axis, a Series for splitting into
                            // multiple lines, and a chart Title.
                            Name= "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script that provides the data."
                        },
                        new PortalComponentProperty {
                            Name= "XProperty",
                            Type = "string",
                            Description = "The property name of the X axis."
                        },
                        new PortalComponentProperty {
                            Name= "YProperty",
                            Type = "string",
                            Description = "The property name of the Y axis."
                        },
                        new PortalComponentProperty {
                            Name= "Series",
                            Type = "string",
                            Description = "The property name of the series for multiple lines."
                        },
                        new PortalComponentProperty {
                            Name= "Title",
                            Type = "string",
                            Description = "A title for the chart."
                        },
                    }
                },
                new PortalComponent {
                    Name = "Script Pie Chart",
                    Description = "A pie chart that displays the last run of a script.",
                    Properties = new List<PortalComponentProperty> {
                        new PortalComponentProperty {
                            // Unlike the line chart's property names, these contain spaces, so
                            // anything keyed on them must use "Category Property" and "Value
                            // Property" exactly.
                            Name= "Script",
                            Type = "PowerShellUniversal.Script",
                            Description = "The script that provides the data."
                        },
                        new PortalComponentProperty {
                            Name= "Category Property",
                            Type = "string",
                            Description = "The property name of the category."
                        },
                        new PortalComponentProperty {
                            Name= "Value Property",
                            Type = "string",
                            Description = "The property name of the value."
                        },
                    }
                },
        };
        }
    }
}
