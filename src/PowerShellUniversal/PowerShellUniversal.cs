/*
 * Defines serializable models for the program's branding configuration and for a first-run
 * request. Branding is a data contract with explicit member order. Most of its fields also carry a
 * SerializerHint that repeats the property name, and the class-level hint names New-PSUBranding.
 * Branding also redefines equality so that any two instances match, whatever their field values.
 * FirstRunModel is a plain user name and password pair.
 */
using System.Runtime.Serialization;
namespace PowerShellUniversal
{
    [SerializerHint("New-PSUBranding")]
    [DataContract]
    public class Branding : PowerShellUniversal.IConfigurationModel, PowerShellUniversal.IModel{
        
        /// <summary>
        /// DataMember Order fixes the sequence in which DataContractSerializer writes members,
        /// ascending from 1 to 38. Keep each number unique, and give new members numbers after 38
        /// so existing ones keep their positions. Id, like the last five members, has no
        /// SerializerHint.
        /// </summary>
        [DataMember(Order=1)]
        public long Id {get;set;}
        [SerializerHint("LoginPageImage")]
        [DataMember(Order=2)]
        public string LoginPageImage {get;set;}
        [SerializerHint("AppBarLogo")]
        [DataMember(Order=3)]
        public string AppBarLogo {get;set;}
        [SerializerHint("AdminConsoleTitle")]
        [DataMember(Order=4)]
        public string AdminConsoleTitle {get;set;}
        [SerializerHint("PrimaryColor")]
        [DataMember(Order=5)]
        public string PrimaryColor {get;set;}
        [SerializerHint("SecondaryColor")]
        [DataMember(Order=6)]
        public string SecondaryColor {get;set;}
        [SerializerHint("PrimaryFontColor")]
        [DataMember(Order=7)]
        public string PrimaryFontColor {get;set;}
        [SerializerHint("SecondaryFontColor")]
        [DataMember(Order=8)]
        public string SecondaryFontColor {get;set;}
        [SerializerHint("HeaderFontColor")]
        [DataMember(Order=9)]
        public string HeaderFontColor {get;set;}
        [SerializerHint("HeaderColor")]
        [DataMember(Order=10)]
        public string HeaderColor {get;set;}
        [SerializerHint("Copyright")]
        [DataMember(Order=11)]
        public string Copyright {get;set;}
        [SerializerHint("LoginPageLinks")]
        [DataMember(Order=12)]
        public PowerShellUniversal.LoginPageLink[] LoginPageLinks {get;set;}
        [SerializerHint("CssStylesheet")]
        [DataMember(Order=13)]
        public string[] CssStylesheet {get;set;}
        [SerializerHint("CssStylesheetIntegrity")]
        [DataMember(Order=14)]
        public string[] CssStylesheetIntegrity {get;set;}
        [SerializerHint("PageNotFoundDescription")]
        [DataMember(Order=15)]
        public string PageNotFoundDescription {get;set;}
        [SerializerHint("NotAuthorizedDescription")]
        [DataMember(Order=16)]
        public string NotAuthorizedDescription {get;set;}
        [SerializerHint("AppNotRunningDescription")]
        [DataMember(Order=17)]
        public string AppNotRunningDescription {get;set;}
        [SerializerHint("PageNotFoundTitle")]
        [DataMember(Order=18)]
        public string PageNotFoundTitle {get;set;}
        [SerializerHint("NotAuthorizedTitle")]
        [DataMember(Order=19)]
        public string NotAuthorizedTitle {get;set;}
        [SerializerHint("LoginPageTitle")]
        [DataMember(Order=20)]
        public string LoginPageTitle {get;set;}
        [SerializerHint("FavIcon")]
        [DataMember(Order=21)]
        public string FavIcon {get;set;}
        [SerializerHint("LoginPageText")]
        [DataMember(Order=22)]
        public string LoginPageText {get;set;}
        [SerializerHint("LoginPageDescription")]
        [DataMember(Order=23)]
        public string LoginPageDescription {get;set;}
        [SerializerHint("LoggedOut")]
        [DataMember(Order=24)]
        public string LoggedOut {get;set;}
        [SerializerHint("LoggedOutDescription")]
        [DataMember(Order=25)]
        public string LoggedOutDescription {get;set;}
        [SerializerHint("PortalTitle")]
        [DataMember(Order=26)]
        public string PortalTitle {get;set;}
        [SerializerHint("DarkAppBarLogo")]
        [DataMember(Order=27)]
        public string DarkAppBarLogo {get;set;}
        [SerializerHint("LoginPageTheme")]
        [DataMember(Order=28)]
        public PowerShellUniversal.ThemePreference LoginPageTheme {get;set;}
        [SerializerHint("LoginPageCssStylesheet")]
        [DataMember(Order=29)]
        public string LoginPageCssStylesheet {get;set;}
        /// <summary>
        /// This is the only hint here that passes a second argument, LoginPageLayout.Vertical,
        /// after the property name.
        /// </summary>
        [SerializerHint("LoginPageLayout", PowerShellUniversal.LoginPageLayout.Vertical)]
        [DataMember(Order=30)]
        public PowerShellUniversal.LoginPageLayout LoginPageLayout {get;set;}
        [SerializerHint("LoginPageBackgroundColor")]
        [DataMember(Order=31)]
        public string LoginPageBackgroundColor {get;set;}
        [SerializerHint("LoginPageLogoSize")]
        [DataMember(Order=32)]
        public string LoginPageLogoSize {get;set;}
        [SerializerHint("LoginPageFontColor")]
        [DataMember(Order=33)]
        public string LoginPageFontColor {get;set;}
        /// <summary>
        /// ReadOnly, Module, Command, SourceModule and SourceModuleBase are serialized data members
        /// but have no SerializerHint, unlike the branding fields above.
        /// </summary>
        [DataMember(Order=34)]
        public bool ReadOnly {get;set;}
        [DataMember(Order=35)]
        public string Module {get;set;}
        [DataMember(Order=36)]
        public string Command {get;set;}
        [DataMember(Order=37)]
        public string SourceModule {get;set;}
        [DataMember(Order=38)]
        public string SourceModuleBase {get;set;}
        /// <summary>
        /// Equality ignores every property and checks only the runtime type. For example, two
        /// Branding objects with different PrimaryColor values compare equal, and a
        /// HashSet&lt;Branding&gt; keeps only the first one added.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Branding;
        }

        /// <summary>
        /// The constant 0 keeps hashing consistent with Equals, which treats all Branding instances
        /// as equal. As a result, every instance falls into the same hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Parameterless constructor that sets nothing. Strings and arrays stay null, Id is 0,
        /// ReadOnly is false, and the enum properties hold their zero value.
        /// </summary>
        public Branding()
        {

        }
    }
    /// <summary>
    /// Carries only two string properties and has no data contract attributes, unlike Branding.
    /// </summary>
    public class FirstRunModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
