/*
 * Plain holder for a page title and logo string, with no XML mapping attributes.
 */
namespace PowerShellUniversal.Components
{
    public class PageSettings
    {
        public string Title { get; set; }
        public string Logo { get; set; }
    }
}
