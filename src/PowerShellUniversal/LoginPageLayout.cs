/*
 * Orientation of the login page layout, vertical or horizontal.
 */
namespace PowerShellUniversal
{
    public enum LoginPageLayout
    {
        Vertical,
        Horizontal
    }
}
