/*
 * Builds a RateLimitRule from an endpoint, a period and a limit, saves it through the model
 * service unless Configuration is set, and writes the resulting rule.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSURateLimit")]
    public class NewRateLimitCommand : GrpcCommand
    {
        [Parameter]
        public string Name { get; set; }
        [Parameter(Mandatory = true)]
        public string Endpoint { get; set; }
        [Parameter(Mandatory = true)]
        public TimeSpan Period { get; set; }
        [Parameter(Mandatory = true)]
        public int Limit { get; set; }

        protected override void EndProcessing()
        {
            var random = new Random();
            var rateLimitRule = new RateLimitRule
            {
                Name = Name ?? $"RateLimit{random.Next()}",
                Endpoint = Endpoint.Replace("|", ":"),
                Period = Period,
                Limit = Limit,
                ReadOnly = InReadonlyRegion
            };

            if (!Configuration)
            {
                rateLimitRule = GetService<IModelService<RateLimitRule>>().CreateAsync(rateLimitRule).ToResult();
            }

            WriteObject(rateLimitRule);
        }
    }
}
