/*
 * Plugs rate-limit rules into the shared configuration-script handling, stored in ratelimits.ps1
 * and read from the database's RateLimitRule table. Unlike the published-folders script, its
 * constructor passes the base no Git service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;
using AspNetCoreRateLimit;
using RateLimitRule = PowerShellUniversal.RateLimitRule;

namespace UniversalAutomation.Services;

public class RateLimitsConfigurationScript : ConfigurationScript<RateLimitRule>
{
	private readonly IRateLimitOptions _rateLimitOptions;

	public RateLimitsConfigurationScript(IRateLimitOptions rateLimitOptions, IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<RateLimitRule>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
	{
		_rateLimitOptions = rateLimitOptions;
	}

	/// <summary>
	/// Once the base has read all the rules, the rate-limit options are refreshed; Refresh gives
	/// nothing to await, so a completed task is returned.
	/// </summary>
	protected override Task OnReadAfterAllAsync(SyncContext syncContext)
	{
		_rateLimitOptions.Refresh();
		return Task.CompletedTask;
	}

	public override string FileName => "ratelimits.ps1";

	public override IEnumerable<RateLimitRule> GetExistingItems()
	{
		return Database.GetTable<RateLimitRule>().ToArray();
	}
}
