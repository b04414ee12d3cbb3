namespace PowerShellUniversal.Models.Blazor;

public partial class FormState<T>
{
    public FormState(T model, bool readOnly)
    {
        Model = model;
        ReadOnly = readOnly;
    }
}
