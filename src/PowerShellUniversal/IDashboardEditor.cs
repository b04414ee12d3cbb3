/*
 * Declares an editor contract with one asynchronous, argument-less member, OnEvent.
 */
using System.Threading.Tasks;
using System.ServiceModel;
using Newtonsoft.Json.Linq;

namespace PowerShellUniversal
{
    public interface IDashboardEditor
    {
        ValueTask OnEvent();
    }
}
