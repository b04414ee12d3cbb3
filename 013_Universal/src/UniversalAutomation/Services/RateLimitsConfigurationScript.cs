using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;
using AspNetCoreRateLimit;

namespace UniversalAutomation.Services;

public class RateLimitsConfigurationScript : ConfigurationScript<RateLimitRule>
{
	private readonly IRateLimitOptions _rateLimitOptions;

	public RateLimitsConfigurationScript(IRateLimitOptions rateLimitOptions, IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<RateLimitRule>> logger, IServiceProvider serviceProvider) : base(configurationService, database, gitService, logger, serviceProvider)
	{
		_rateLimitOptions = rateLimitOptions;
	}

	protected override Task OnReadAfterAllAsync(bool initialSync)
	{
		_rateLimitOptions.Refresh();
		return Task.CompletedTask;
	}

	public override string FileName => "ratelimits.ps1";

	protected override IEnumerable<RateLimitRule> GetExistingItems()
	{
		return Database.RateLimitRules.ToArray();
	}
}
