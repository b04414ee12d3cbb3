/*
 * Holds a text, URL and icon triple with an Id. The class and each of its three text members carry
 * a serializer hint under New-PSULoginPageLink.
 */
namespace PowerShellUniversal;

[SerializerHint("New-PSULoginPageLink")]
[DataContract]
public class LoginPageLink 
{
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    [SerializerHint("Text")]
    public string Text { get; set; }

    [DataMember(Order = 3)]
    [SerializerHint("Url")]
    public string Url { get; set; }

    [DataMember(Order = 4)]
    [SerializerHint("Icon")]
    public string Icon { get; set; }
}
