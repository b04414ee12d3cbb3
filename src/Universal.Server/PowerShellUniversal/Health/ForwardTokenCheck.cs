/*
 * Reports an Error when the forwardWindowsAuthToken app setting is exactly "false" and Ok
 * otherwise, including when the setting is absent. ShouldCheck limits the check to Windows hosts
 * that look like IIS and have an enabled Windows authentication method.
 */
using System;
using System.Linq;
using System.Collections;
using System.Configuration;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;

namespace PowerShellUniversal.Health
{
    public class ForwardTokenCheck : IHealthCheck
    {
        public bool Windows => true;
        public bool Unix => false;

        public string Name
        {
            get
            {
                return "Forward Windows Authentication Token Enabled";
            }
        }

        public string Description
        {
            get
            {
                return "Checks if the forwardWindowsAuthToken web.config is enabled to support Windows Authentication in IIS.";
            }
        }

        public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
        {

            // The string comparison is ordinal and case-sensitive, so "False" or a missing key
            // (null) both pass.
            if (System.Configuration.ConfigurationManager.AppSettings["forwardWindowsAuthToken"] == "false")
            {
                return new HealthCheck
                {
                    Status = HealthCheckLevel.Error,
                    Message = "The forwardWindowsAuthToken is required to be set to true when using Windows Authentication in IIS."
                };
            }

            return new HealthCheck
            {
                Status = HealthCheckLevel.Ok,
                Message = "forwardWindowsAuthToken set correctly."
            };
        }

        public bool ShouldCheck(IServiceProvider serviceProvider)
        {
            // This platform test is separate from the Windows/Unix flags that RunChecks filters
            // on.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            // Either variable being set counts as running under IIS. With neither set, the check
            // is skipped.
            if (Environment.GetEnvironmentVariable("APP_POOL_ID") == null &&
                Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") == null)
            {
                return false;
            }

            using (var scope = serviceProvider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
                // Disabled Windows authentication methods don't count, so a configured but
                // disabled method still skips the check.
                if (db.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.Windows && m.Disabled == false).Exists() == false)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
