/*
 * Contracts for app components: one service creates components and reads designer components from
 * a script, and the serializer converts between a dashboard page and a designer component list.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public interface IAppComponentService
    {
        void GenerateProxyFunction(ExtensionCommand command);

        IEnumerable<ComponentParameter> GetParameters(string name);
        object CreateComponent(long dashboardId, string sessionId, string pageId, string name, Dictionary<string, object> properties);
        List<DesignerComponent> DeserializeComponents(long dashboardId, string sessionId, string pageId, string script);
    }

    public interface IAppSerializer
    {
        DesignerApp Deserialize(long dashboardId, string sessionId, string pageId, DashboardPage page);
        string Serialize(List<DesignerComponent> components);
    }

}
