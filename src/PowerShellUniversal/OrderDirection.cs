/*
 * Sort direction for queries, where Descending is the default zero value.
 */
namespace PowerShellUniversal
{
    public enum OrderDirection
    {
        Descending,
        Ascending,
        None
    }
}
