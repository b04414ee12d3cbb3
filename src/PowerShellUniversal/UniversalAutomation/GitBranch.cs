/*
 * Plain holder for a git branch's name, remote and SHA.
 */
namespace UniversalAutomation
{
    public class GitBranch
    {
        public string Name { get; set; }
        public string Remote { get; set; }
        public string Sha { get; set; }
    }
}
