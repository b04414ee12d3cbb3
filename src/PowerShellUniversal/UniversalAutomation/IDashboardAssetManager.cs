/*
 * Loads dashboard assets and returns frameworks, either the default or one by name, and themes as
 * Hashtables.
 */
using PowerShellUniversal;
using System.Collections;

namespace UniversalAutomation
{
    public interface IDashboardAssetManager
    {
        void LoadAssets();
        DashboardFramework GetFramework();
        DashboardFramework GetFramework(string name);
        Hashtable GetTheme(string name);
    }
}
