/*
 * Configuration script for login page records, kept in loginPage.ps1, whose existing items are
 * every row of the LoginPage table.
 */
using System;
using PowerShellUniversal;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using UniversalAutomation;

namespace UniversalAutomation.Services;

public class LoginPageConfigurationScript : ConfigurationScript<LoginPage>
{
	public LoginPageConfigurationScript(IConfigurationService configurationService, IDatabase database,
		ILogger<ConfigurationScript<LoginPage>> logger, IServiceProvider serviceProvider) : base(
		configurationService, database, logger, serviceProvider)
	{
	}
	
	public override string FileName => "loginPage.ps1";
	
	public override IEnumerable<LoginPage>? GetExistingItems()
	{
		// ToArray materializes the table into an array.
		return Database.GetTable<LoginPage>().ToArray();
	}
}
