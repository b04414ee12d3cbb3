using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Splat tells the serializer to write the properties as a splatted set, not as inline
    /// parameters.
    /// </summary>
    [SerializerHint("New-PSULoginPage", Splat = true)]
    [DataContract]
    public class LoginPage : IConfigurationModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Image")]
        [DataMember(Order = 2)]
        public string Image { get; set; }

        [SerializerHint("AppBarLogo")]
        [DataMember(Order = 3)]
        public string AppBarLogo { get; set; }

        [SerializerHint("Title")]
        [DataMember(Order = 4)]
        public string Title { get; set; }

        [SerializerHint("PrimaryColor")]
        [DataMember(Order = 5)]
        public string PrimaryColor { get; set; }

        [SerializerHint("SecondaryColor")]
        [DataMember(Order = 6)]
        public string SecondaryColor { get; set; }

        [SerializerHint("PrimaryFontColor")]
        [DataMember(Order = 7)]
        public string PrimaryFontColor { get; set; }

        [SerializerHint("SecondaryFontColor")]
        [DataMember(Order = 8)]
        public string SecondaryFontColor { get; set; }

        [SerializerHint("HeaderFontColor")]
        [DataMember(Order = 9)]
        public string HeaderFontColor { get; set; }

        [SerializerHint("HeaderColor")]
        [DataMember(Order = 10)]
        public string HeaderColor { get; set; }

        [SerializerHint("Copyright")]
        [DataMember(Order = 11)]
        public string Copyright { get; set; }

        [SerializerHint("Links")]
        [DataMember(Order = 12)]
        public LoginPageLink[] Links { get; set; }

        [SerializerHint("CssStylesheet")]
        [DataMember(Order = 13)]
        public string[] CssStylesheet { get; set; }

        /// <summary>
        /// Has no serializer hint, so this and the fields below reach the wire but are not written
        /// to configuration scripts.
        /// </summary>
        [DataMember(Order = 14)]
        public string[] CssStylesheetIntegrity { get; set; }

        [DataMember(Order = 15)]
        public bool DefaultAuthentication { get; set; }

        [DataMember(Order = 16)]
        public bool DefaultLoginPage { get; set; }

        [DataMember(Order = 17)]
        public string Mode { get; set; }

        [DataMember(Order = 18)]
        public bool ReadOnly { get; set; }
        public string Module { get; set; }
        public string Command { get; set; }
        public string SourceModule { get; set; }
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Every login page equals every other, whatever its fields, so a table keeps at most one
        /// distinct page by equality. GetHashCode still varies with the field values, which breaks
        /// the hashing contract in hashed collections.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is LoginPage;
        }

        /// <summary>
        /// Covers only some colour and text fields; changing it does not alter equality.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -1841238647;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Image);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Title);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PrimaryColor);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SecondaryColor);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PrimaryFontColor);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SecondaryFontColor);
            return hashCode;
        }
    }
}
