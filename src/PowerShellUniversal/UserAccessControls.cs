/*
 * Holds the access control setting that applies to scripts.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal
{
    public class UserAccessControls
    {
        public AccessControlType Scripts { get; set; }
    }
}
