/*
 * Serialization to PowerShell configuration. The non-generic interface writes typed collections to
 * file, optionally sorted by a selector. The generic one also serializes to text, deserializes
 * scripts into a ConfigurationResult, and provides runspaces.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Management.Automation.Runspaces;
using PowerShellUniversal;
using System.Threading.Tasks;

namespace UniversalAutomation
{
    public interface IPowerShellSerializer
    {
        Task SerializeToFileAsync<T>(IEnumerable<T> model);
        Task SerializeToFileAsync<T, TSelector>(IEnumerable<T> model, Func<T, TSelector> sort);
        /// <summary>
        /// These two overloads take no collection, so the items to write come from the
        /// implementation for the IModel type.
        /// </summary>
        Task SerializeToFileAsync<T>() where T : IModel;
        Task SerializeToFileAsync<T, TSelector>(Func<T, TSelector> sort) where T : IModel;
    }

    public interface IPowerShellSerializer<T>
    {
        string Serialize(IEnumerable<T> model);
        Task SerializeToFileAsync(IEnumerable<T> model);
        ConfigurationResult<T> Deserialize(string script, string rootPath, bool notifyOnError = true, Runspace runspace = null);
        ConfigurationResult<T> Deserialize(string script, Runspace runspace, bool notifyOnError = true);
        string SerializeHashtable(object obj, int depth = 0);
        Runspace GetRunspace(string rootPath);
    }
}
