using System;
using PowerShellUniversal;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using UniversalAutomation;

namespace UniversalAutomation.Services;

public class LoginPageConfigurationScript : ConfigurationScript<LoginPage>
{
	public LoginPageConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService,
		ILogger<ConfigurationScript<LoginPage>> logger, IServiceProvider serviceProvider) : base(
		configurationService, database, gitService, logger, serviceProvider)
	{
	}
	
	public override string FileName => "loginPage.ps1";
	
	protected override IEnumerable<LoginPage>? GetExistingItems()
	{
		return Database.LoginPages.ToArray();
	}
}
