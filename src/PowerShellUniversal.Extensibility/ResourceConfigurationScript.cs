/*
 * Configuration script for a resource type whose file name is supplied per instance and whose
 * existing items are read from the base class's Database for type T.
 */
using System;
using System.Collections.Generic;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Extensibility
{
    public class ResourceConfigurationScript<T> : UniversalAutomation.Services.ConfigurationScript<T> where T : class, IModel
    {
        readonly string _fileName;

        public ResourceConfigurationScript(IServiceProvider serviceProvider, string fileName) : base(serviceProvider)
        {
            _fileName = fileName;
        }

        public override string FileName => _fileName;

        public override IEnumerable<T> GetExistingItems()
        {
            return Database.Get<T>();
        }
    }
}
