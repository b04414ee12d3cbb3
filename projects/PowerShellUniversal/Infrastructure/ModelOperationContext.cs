using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Platform;

/// <summary>
/// A create, update or delete request for one model, with how the change is to be written.
/// Serialize starts true: the model service writes the change back to the configuration files
/// unless the caller turns it off (as configuration sync does when it replays files it just read).
/// </summary>
[DataContract]
public class ModelOperationContext<T>
{
    public ModelOperationContext()
    {
    }

    public ModelOperationContext(T item)
    {
        Item = item;
    }

    [DataMember(Order = 1)]
    public T Item { get; set; }

    /// <summary>
    /// Always written, so a false survives the wire although the default is true.
    /// </summary>
    [DataMember(Order = 2, IsRequired = true)]
    public bool Serialize { get; set; } = true;

    /// <summary>
    /// The configuration file the item was read from, if any.
    /// </summary>
    [DataMember(Order = 3)]
    public string FileName { get; set; }

    [DataMember(Order = 4)]
    public string RootPath { get; set; }

    /// <summary>
    /// True when the item comes from a module rather than the repository.
    /// </summary>
    [DataMember(Order = 5)]
    public bool Module { get; set; }

    /// <summary>
    /// Finds the stored item by this name when the item carries no id.
    /// </summary>
    [DataMember(Order = 6)]
    public string LookupName { get; set; }

    /// <summary>
    /// The properties the caller set; null means the whole item.
    /// </summary>
    [DataMember(Order = 7)]
    public List<string> ModifiedProperties { get; set; }

    /// <summary>
    /// True when configuration is being replayed into the database from files.
    /// </summary>
    [DataMember(Order = 8)]
    public bool ConfigurationReplay { get; set; }

    public static implicit operator ModelOperationContext<T>(T item) => new ModelOperationContext<T>(item);
}
