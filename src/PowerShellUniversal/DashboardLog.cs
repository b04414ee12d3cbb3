/*
 * A model row that pairs a numeric Id with a block of log text.
 */
namespace PowerShellUniversal
{
    public class DashboardLog : IModel
    {
        public long Id { get; set; }
        public string Log { get; set; }
    }
}
