/*
 * Wraps a form's model with a ReadOnly flag. It converts implicitly back to the model and
 * explicitly from a model.
 */
using System.Dynamic;

namespace PowerShellUniversal.Models.Blazor;

public partial class FormState<T>
{
    public T Model { get; set; }
    public bool ReadOnly { get; set; }

    public static implicit operator T(FormState<T> d)
    {
        return d.Model;
    }

    public static explicit operator FormState<T>(T b)
    {
        return new FormState<T>(b, false);
    }
}
