/*
 * Data contract for one name and value tag on a computer, with a Static flag and a reference back
 * to its owning Computer.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
public class ComputerTag: IModel, INameModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    public string Value { get; set; }

    [DataMember(Order = 4)]
    public bool Static { get; set; }

    [DataMember(Order = 5)]
    public Computer Computer { get; set; }
}
