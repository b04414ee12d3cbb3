using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    /// <summary>
    /// Sets the server settings: the command settings.ps1 describes them with (the settings model
    /// names it in its [SerializerHint]). Its parameters are the model's hinted properties. In a
    /// configuration script it outputs the settings; otherwise it updates the server's settings.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "PSUSetting")]
    public class SetSettingCommand : GrpcCommand, IDynamicParameters
    {
        private static readonly (string Name, PropertyInfo Property, Type Type)[] Settable = typeof(Settings).GetProperties()
            .Select(property => (Property: property, Hint: property.GetCustomAttribute<SerializerHintAttribute>()))
            .Where(m => m.Hint?.Name != null && m.Property.CanWrite)
            .Select(m => (m.Hint.Name, m.Property, m.Hint.Type == typeof(SwitchParameter) ? typeof(SwitchParameter)
                : typeof(IEnumerable<string>).IsAssignableFrom(m.Property.PropertyType) && m.Property.PropertyType != typeof(string) ? typeof(string[]) : m.Property.PropertyType))
            .ToArray();

        private readonly RuntimeDefinedParameterDictionary _parameters = new();

        public object GetDynamicParameters()
        {
            foreach (var (name, _, type) in Settable)
            {
                if (!_parameters.ContainsKey(name))
                {
                    _parameters.Add(name, new RuntimeDefinedParameter(name, type, new Collection<Attribute> { new ParameterAttribute() }));
                }
            }

            return _parameters;
        }

        protected override void ProcessRecord()
        {
            var settings = Configuration ? new Settings() : GetService<IModelService<Settings>>().GetAll().ToResult().First();
            foreach (var (name, property, _) in Settable.Where(m => _parameters[m.Name].IsSet))
            {
                var value = _parameters[name].Value;
                property.SetValue(settings, value switch
                {
                    SwitchParameter switchParameter => switchParameter.IsPresent,
                    string[] items when property.PropertyType != typeof(string[]) => items.ToList(),
                    _ => LanguagePrimitives.ConvertTo(value, property.PropertyType)
                });
            }

            if (!Configuration)
            {
                settings = GetService<IModelService<Settings>>().UpdateAsync(settings).ToResult();
            }

            WriteObject(settings);
        }
    }
}
