/*
 * Two editing modes, Gui (0) and Code (1); Gui is the default.
 */
namespace PowerShellUniversal
{
    public enum EditMode
    {
        Gui,
        Code
    }
}
