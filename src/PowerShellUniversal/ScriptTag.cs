/*
 * Links one Tag to one Script as a model with its own Id.
 */
namespace PowerShellUniversal
{
    public class ScriptTag : IModel
    {
        public long Id { get; set; }
        public Tag Tag { get; set; }
        public Script Script { get; set; }
    }
}
