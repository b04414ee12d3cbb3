/*
 * Contract for converting configuration models of type T to PowerShell script text and back,
 * writing them to files, and supplying runspaces for reading.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace UniversalAutomation
{
    public interface IPowerShellSerializer<T>
    {
        string Serialize(IEnumerable<T> model);

        /// <summary>
        /// Has the same input as Serialize but a separate method, so repository comparison can use
        /// its own output.
        /// </summary>
        string SerializeForRepositoryComparison(IEnumerable<T> model);

        Task SerializeToFileAsync(IEnumerable<T> model);

        Task ExportToFileAsync(IEnumerable<T> model, string fileName);


        /// <summary>
        /// All parameters after rootPath are optional: notifyOnError true, failOnErrors false, and
        /// runspace, isCurrent and tryCommit null.
        /// </summary>
        ConfigurationResult<T> Deserialize(string script, string rootPath, bool notifyOnError = true, Runspace runspace = null, Func<bool> isCurrent = null, Func<Action, bool> tryCommit = null, bool failOnErrors = false);

        /// <summary>
        /// Takes a runspace directly instead of a root path.
        /// </summary>
        ConfigurationResult<T> Deserialize(string script, Runspace runspace, bool notifyOnError = true);

        /// <summary>
        /// depth defaults to 0.
        /// </summary>
        string SerializeHashtable(object obj, int depth = 0);

        Runspace GetRunspace(string rootPath);
    }
}
