/*
 * Pairs a name with content text; both start as null.
 */
namespace PowerShellUniversal.Interfaces
{
    public class Template
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }
}
