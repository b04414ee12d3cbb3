/*
 * Non-generic serializer with generic methods. Two overloads take the models to write; two take
 * only the type, which must implement IModel. The TSelector overloads add a sort key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IPowerShellSerializer
    {
        Task SerializeToFileAsync<T>(IEnumerable<T> model);

        Task SerializeToFileAsync<T, TSelector>(IEnumerable<T> model, Func<T, TSelector> sort);

        Task SerializeToFileAsync<T>() where T : IModel;

        Task SerializeToFileAsync<T, TSelector>(Func<T, TSelector> sort) where T : IModel;
    }
}
