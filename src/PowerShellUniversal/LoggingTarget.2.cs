/*
 * Configures one logging destination. Its connection settings live in the Properties dictionary,
 * and the unmapped wrapper properties read and write named keys there without adding storage of
 * their own. Any value assigned through a wrapper therefore also travels with Properties when the
 * target is serialized or compared.
 */
using System.Management.Automation;

namespace PowerShellUniversal;

[DataContract]
[SerializerHint("New-PSULoggingTarget")]
public class LoggingTarget : IConfigurationModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    [SerializerHint("Type")]
    public string Type { get; set; } = "File";

    [DataMember(Order = 3)]
    [SerializerHint("Level", "Information")]
    public string Level { get; set; } = "Information";

    [DataMember(Order = 4)]
    [SerializerHint("Properties")]
    public Dictionary<string, string>  Properties { get; set; } = new Dictionary<string, string> ();

    [DataMember(Order = 5)]
    [SerializerHint("Feature")]
    public string Feature { get; set; }

    public bool MatchesFeature(string feature) 
    {   
        // A null Feature makes this target match every feature.
        return Feature == null || feature.EqualsIgnoreCase(Feature);
    }

    public string GetFilePath(string commonApplicationData) 
    {   
        // An explicit "path" property wins. Otherwise a DefaultPath of "User" gives
        // commonApplicationData/PowerShellUniversal/Logs/User/log.txt, and any other or missing
        // value gives commonApplicationData/PowerShellUniversal/UserLog.txt.
        if (!string.IsNullOrEmpty(Path))
        {
            return Path;
        }
        
        return Properties.GetValue("DefaultPath", null).EqualsIgnoreCase("User") ? System.IO.Path.Combine(commonApplicationData, "PowerShellUniversal", "Logs", "User", "log.txt") : System.IO.Path.Combine(commonApplicationData, "PowerShellUniversal", "UserLog.txt");
    }

    [DataMember(Order = 6)]
    [SerializerHint("Resource")]
    public string Resource { get; set; }

    [DataMember(Order = 7)]
    [SerializerHint("Scope", "User")]
    public string Scope { get; set; } = "User";

    [DataMember(Order = 8)]
    [SerializerHint("ScriptBlock", typeof(ScriptBlock))] 
    public string ScriptBlock { get; set; }

    [DataMember(Order = 9)]
    [SerializerHint("Module")]
    public string Module { get; set; }

    [DataMember(Order = 10)]
    [SerializerHint("Command")]
    public string Command { get; set; }

    [DataMember(Order = 11)]
    public bool ReadOnly { get; set; }

    [DataMember(Order = 12)]
    public string SourceModule { get; set; }

    [DataMember(Order = 13)]
    public string SourceModuleBase { get; set; }

    [NotMapped]
    public string Url
    {
        get
        {
            return Properties.GetValue("Url", null);
        }
        set
        {
            Properties.SetValue("Url", value);
        }
    }

    [NotMapped]
    public int Port
    {
        get
        {
            // A missing or non-numeric "port" entry reads as 0.
            return Int32.TryParse(Properties.GetValue("port", null), out var result) ? result : 0;
        }
        set
        {
            Properties.SetValue("port", value.ToString());
        }
    }

    [NotMapped]
    public string HostName
    {
        get
        {
            return Properties.GetValue("hostName", null);
        }
        set
        {
            Properties.SetValue("hostName", value);
        }
    }

    [NotMapped]
    public string ConnectionString
    {
        get
        {
            return Properties.GetValue("ConnectionString", null);
        }
        set
        {
            Properties.SetValue("ConnectionString", value);
        }
    }

    [NotMapped]
    public string Path
    {
        get
        {
            return Properties.GetValue("path", null);
        }
        set
        {
            Properties.SetValue("path", value);
        }
    }

    [NotMapped]
    public string Format
    {
        get
        {
            return Properties.GetValue("format", null);
        }
        set
        {
            Properties.SetValue("format", value);
        }
    }

    [NotMapped]
    public int RetentionPeriod
    {
        get
        {
            // Defaults to 30 when "retentionPeriod" is missing or not a number; setting 7 stores
            // the string "7".
            return int.TryParse(Properties.GetValue("retentionPeriod", null), out var result) ? result : 30;
        }
        set
        {
            Properties.SetValue("retentionPeriod", value.ToString());
        }
    }

    public override bool Equals(object obj)
    {
        if (obj is LoggingTarget target)
        {
            // Id, ReadOnly, SourceModule and SourceModuleBase take no part in equality. Properties
            // is compared through DictionaryEquals rather than by reference.
            return target.Type == Type && target.Level == Level && target.Feature == Feature && target.Resource == Resource && target.Scope == Scope && target.ScriptBlock == ScriptBlock && target.Module == Module && target.Command == Command && target.Properties.DictionaryEquals(Properties);
        }

        return false;
    }
}
