/*
 * Holds the settings of a login page and exposes them in two ways. The DataMember orders fix the
 * sequence of members in data contract serialization, and the serializer hints map properties to
 * parameters of the written command. Equals checks every ordered member, comparing strings
 * ordinally and the three arrays element by element through ArrayEquals. The four source fields at
 * the end take part in neither serialization nor equality. GetHashCode hashes seven of the
 * compared members, using the same ordinal string semantics as Equals.
 */
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// Id takes Order 1 but has no hint, so it travels in the contract yet is not a parameter
        /// of the written command.
        /// </summary>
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

        /// <summary>
        /// Links is compared with SequenceEqual, so equality depends on the element type's default
        /// equality as well as on the order of the links.
        /// </summary>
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

        /// <summary>
        /// Mode is compared with ordinal ==, so values that differ only in case make two pages
        /// unequal.
        /// </summary>
        [DataMember(Order = 17)]
        public string Mode { get; set; }

        [DataMember(Order = 18)]
        public bool ReadOnly { get; set; }
        /// <summary>
        /// These four members carry no DataMember attribute, so the opt-in data contract leaves
        /// them out, and Equals does not compare them either.
        /// </summary>
        public string Module { get; set; }
        public string Command { get; set; }
        public string SourceModule { get; set; }
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Two login pages are equal when all their fields match. GetHashCode covers a subset of
        /// those fields, so equal pages share a hash code.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The as cast yields null for a null argument or for any other type, so both cases end
            // in false without throwing.
            var page = obj as LoginPage;
            return page != null &&
                   Id == page.Id &&
                   Image == page.Image &&
                   AppBarLogo == page.AppBarLogo &&
                   Title == page.Title &&
                   PrimaryColor == page.PrimaryColor &&
                   SecondaryColor == page.SecondaryColor &&
                   PrimaryFontColor == page.PrimaryFontColor &&
                   SecondaryFontColor == page.SecondaryFontColor &&
                   HeaderFontColor == page.HeaderFontColor &&
                   HeaderColor == page.HeaderColor &&
                   Copyright == page.Copyright &&
                   ArrayEquals(Links, page.Links) &&
                   ArrayEquals(CssStylesheet, page.CssStylesheet) &&
                   ArrayEquals(CssStylesheetIntegrity, page.CssStylesheetIntegrity) &&
                   DefaultAuthentication == page.DefaultAuthentication &&
                   DefaultLoginPage == page.DefaultLoginPage &&
                   Mode == page.Mode &&
                   ReadOnly == page.ReadOnly;
        }

        private static bool ArrayEquals<T>(T[] a, T[] b)
        {
            // Both null gives true and one null gives false, so null against an empty array is
            // unequal, while two empty arrays reach SequenceEqual and match.
            if (a == null || b == null) return a == b;
            // Compares the lengths and each position in order with the default comparer, so { "a",
            // "b" } and { "b", "a" } differ.
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// Covers only some colour and text fields; changing it does not alter equality.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -1841238647;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            // The default string comparer returns 0 for null, so a page with no Image still hashes
            // without throwing.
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
