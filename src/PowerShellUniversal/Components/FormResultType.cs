/*
 * Ways a form's result can be shown: none, text, table or chart.
 */
namespace PowerShellUniversal.Components
{
    public enum FormResultType
    {
        None,
        Text,
        Table,
        Chart
    }
}
