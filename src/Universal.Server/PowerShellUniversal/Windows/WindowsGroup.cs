/*
 * Data holder for one Windows group's name, SID and description.
 */
namespace PowerShellUniversal.Windows
{
    public class WindowsGroup
    {
        public string Name { get; set; }
        public string Sid { get; set; }
        public string Description { get; set; }
    }
}
