/*
 * Carries a table's paging position, search text and sort requests; each sort entry pairs a field
 * name and column index with a direction and a priority.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PowerShellUniversal;


public class TableQueryModel
{
    public int PageIndex { get; set; }
    public int StartIndex { get; set; }
    public int PageSize { get; set; }
    public string? SearchText { get; set; }
    public IEnumerable<TableSortModel>? SortModel { get; set; }
}

public class TableSortModel
{
    public OrderDirection Direction { get; set; }
    public int Priority { get; set; }
    public string FieldName { get; set; }
    public int ColumnIndex { get; set; }
}
