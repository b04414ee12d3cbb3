/*
 * Turns the -Strings hashtable into a string dictionary and wraps it in a Translation for one
 * language id. Outside configuration mode, the translation goes through the public client's
 * NewTranslation call, and that call's result is written.
 */
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUTranslation")]
    public class NewTranslationCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string LanguageId { get; set; }

        [Parameter]
        public Hashtable Strings { get; set; }

        [Parameter]
        public string Name { get; set; }

        protected override void ProcessRecord()
        {
            // Always a dictionary, so omitting -Strings gives an empty map rather than null.
            var items = new Dictionary<string, string>();

            if (Strings != null)
            {
                foreach (var key in Strings.Keys)
                {
                    // Keys and values become strings via ToString, so 1 and "1" as keys would
                    // collide and make Add throw.
                    items.Add(key.ToString(), Strings[key].ToString());
                }
            }

            var tr = new Translation
            {
                LanguageId = LanguageId,
                Strings = items,
                Name = Name,
                ReadOnly = InReadonlyRegion
            };

            if (!Configuration)
            {
                // The client's returned translation replaces the local one before it is written.
                tr = GetService<IPublicClient>().NewTranslation(tr).ToResult();
            }

            WriteObject(tr);
        }
    }
}
