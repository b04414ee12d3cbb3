/*
 * Stores a value in the server cache under a key. The value is serialized to CLIXML, tagged with
 * the caller's security context id when one is available, and given at most one kind of expiration
 * chosen by parameter set. The item is then sent through the public client.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;

namespace Universal
{
    [Cmdlet(VerbsCommon.Set, "PSUCache", DefaultParameterSetName = "None")]
    public class SetCacheCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Key { get; set; }
        [Parameter(Mandatory = true)]
        public object Value { get; set; }
        /// <summary>
        /// Serialization depth passed to PSSerializer; the default of 1 keeps only shallow
        /// structure of nested objects.
        /// </summary>
        [Parameter]
        public int Depth { get; set; } = 1;
        [Parameter(ParameterSetName = "Absolute")]
        public DateTime AbsoluteExpiration { get; set; }
        [Parameter(ParameterSetName = "AbsoluteExpirationFromNow")]
        public TimeSpan AbsoluteExpirationFromNow { get; set; }
        [Parameter(ParameterSetName = "SlidingExpiration")]
        public TimeSpan SlidingExpiration { get; set; }

        [Parameter]
        public SwitchParameter Persist { get; set; }
        [Parameter]
        [Alias("Role")]
        public string[] ReaderRole { get; set; }

        [Parameter]
        public SwitchParameter Encrypt { get; set; }

        protected override void EndProcessing()
        {
            // Encrypt without Persist is rejected before anything is sent.
            if (Encrypt && !Persist)
            {
                throw new ArgumentException("The Encrypt parameter can only be used with the Persist parameter.");
            }

            var cacheItem = new CacheItem() { Key = Key, Value = System.Management.Automation.PSSerializer.Serialize(Value, Depth), Persist = Persist, Roles = ReaderRole, Encrypt = Encrypt };
            // Same lookup as in Remove-PSUCache: a SecurityContext object or a Guid string sets
            // the id, and anything else leaves it unset.
            var securityContext = SessionState.PSVariable.GetValue("SecurityContext");

            if (securityContext is SecurityContext ctx)
            {
                cacheItem.SecurityContextId = ctx.Id;
            }
            else if (securityContext is string securityContextIdString)
            {
                if (Guid.TryParse(securityContextIdString, out var securityContextId))
                {
                    cacheItem.SecurityContextId = securityContextId;
                }
            }

            if (ParameterSetName == "Absolute")
            {
                // The round-trip "O" format keeps full precision and the DateTime's kind, so a
                // local time carries its offset.
                cacheItem.AbsoluteExpiration = AbsoluteExpiration.ToString("O");
            }

            if (ParameterSetName == "AbsoluteExpirationFromNow")
            {
                // TimeSpan.ToString uses the constant format, so 90 minutes is sent as 01:30:00.
                cacheItem.AbsoluteExpirationRelativeToNow = AbsoluteExpirationFromNow.ToString();
            }

            if (ParameterSetName == "SlidingExpiration")
            {
                cacheItem.SlidingExpiration = SlidingExpiration.ToString();
            }

            GetService<IPublicClient>().SetCacheItem(cacheItem ).ToResult();
        }
    }
}
