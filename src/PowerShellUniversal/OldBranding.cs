/*
 * OldBranding holds seven branding texts for the loading, not-found, not-authorized and
 * app-not-running pages, and converts them to and from a Hashtable. The Hashtable constructor and
 * the explicit cast use the same keys, the nameof of each property. A value cast to a Hashtable
 * and passed back to the constructor therefore keeps every field. Warning 0618 is silenced around
 * the class, so using obsolete members inside it raises no warning.
 */
using System.Runtime.Serialization;
using System.Collections;

namespace PowerShellUniversal
{
    [DataContract]
#pragma warning disable 0618
    public class OldBranding
    {
        [DataMember(Order = 0)]
        public string LoadingPageTitle { get; set; }
        [DataMember(Order = 1)]
        public string LoadingPageDescription { get; set; }
        [DataMember(Order = 2)]
        public string PageNotFoundDescription { get; set; }
        [DataMember(Order = 3)]
        public string NotAuthorizedDescription { get; set; }
        [DataMember(Order = 4)]
        public string AppNotRunningDescription { get; set; }
        [DataMember(Order = 5)]
        public string PageNotFoundTitle { get; set; }
        [DataMember(Order = 6)]
        public string NotAuthorizedTitle { get; set; }

        /// <summary>
        /// Leaves all seven texts null.
        /// </summary>
        public OldBranding() { }

        public OldBranding(Hashtable hashtable)
        {
            // Each key comes from nameof, so renaming a property also renames the key it reads.
            LoadingPageTitle = hashtable.GetValue<string>(nameof(LoadingPageTitle));
            LoadingPageDescription = hashtable.GetValue<string>(nameof(LoadingPageDescription));
            PageNotFoundDescription = hashtable.GetValue<string>(nameof(PageNotFoundDescription));
            NotAuthorizedDescription = hashtable.GetValue<string>(nameof(NotAuthorizedDescription));
            AppNotRunningDescription = hashtable.GetValue<string>(nameof(AppNotRunningDescription));
            PageNotFoundTitle = hashtable.GetValue<string>(nameof(PageNotFoundTitle));
            NotAuthorizedTitle = hashtable.GetValue<string>(nameof(NotAuthorizedTitle));
        }

        public static explicit operator Hashtable(OldBranding b)
        {
            // The Hashtable is built with the default comparer, so its keys are case-sensitive.
            // Null properties are stored as null values rather than left out.
            return new Hashtable
            {
                { nameof(LoadingPageTitle), b.LoadingPageTitle },
                { nameof (LoadingPageDescription), b.LoadingPageDescription },
                { nameof (PageNotFoundDescription), b.PageNotFoundDescription },
                { nameof(NotAuthorizedDescription), b.NotAuthorizedDescription },
                { nameof(AppNotRunningDescription), b.AppNotRunningDescription },
                { nameof(PageNotFoundTitle), b.PageNotFoundTitle },
                { nameof (NotAuthorizedTitle), b.NotAuthorizedTitle }
            };
        }
    }
#pragma warning restore 0618
}
