namespace PowerShellUniversal;

/// <summary>
/// Describes a model class in plain words.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ModelDescriptionAttribute : Attribute
{
    public ModelDescriptionAttribute(string description)
    {
        Description = description;
    }

    /// <summary>
    /// Gets the description of the model.
    /// </summary>
    public string Description { get; }
}
