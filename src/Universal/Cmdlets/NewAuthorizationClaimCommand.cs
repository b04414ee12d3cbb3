/*
 * Creates one Claim in BeginProcessing from a mandatory type and value, an issuer and value type
 * that have defaults, and an optional hashtable of extra properties copied into a string
 * dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal.Security;

namespace Universal.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSUAuthorizationClaim")]
    public class NewAuthorizationClaimCommand : PSCmdlet
    {
        [Parameter]
        public string Issuer { get; set; } = "https://www.issuer.example";

        [Parameter]
        public string ValueType { get; set; } = "http://www.w3.org/2001/XMLSchema#string";

        [Parameter(Mandatory =true)]
        public string Type { get; set; }
        [Parameter(Mandatory = true)]
        public string Value { get; set; }

        [Parameter]
        public Hashtable Properties { get; set; }
        
        protected override void BeginProcessing()
        {
            var properties = new Dictionary<string, string>();

            if (Properties != null)
            {
                foreach (var key in Properties.Keys)
                {
                    // Dictionary.Add throws on duplicate keys, so two hashtable keys with the same
                    // ToString result fail here, such as the int 1 and the string "1". Values are
                    // stored as their string form.
                    properties.Add(key.ToString(), Properties[key].ToString());
                }
            }

            WriteObject(new Claim { Properties = properties, Issuer = Issuer, Type = Type, Value = Value, ValueType = ValueType });
        }
    }
}
