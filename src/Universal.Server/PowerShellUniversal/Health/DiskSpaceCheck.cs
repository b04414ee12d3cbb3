/*
 * Measures used space on each fixed drive against the utilization thresholds and returns the first
 * drive whose level is not Ok. Drives listed in the DisabledDrives option are skipped. When no
 * drive crosses a threshold, Ok is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using UniversalAutomation;

namespace PowerShellUniversal.Health
{
    public class DiskSpaceCheck : IHealthCheck
    {
        public bool Windows => true;
        public bool Unix => true;

        public string Name
        {
            get
            {
                return "Disk Space";
            }
        }

        public string Description
        {
            get
            {
                return "Checks the disk space on the server.";
            }
        }

        public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
        {
            var thresholds = UtilizationThresholds.FromOptions(options);
            var drives = DriveInfo.GetDrives();

            // DisabledDrives must be an object[]. Each entry is matched with EqualsIgnoreCase
            // against the drive name cut at its first colon, so "c" matches "C:\", while a Unix
            // mount such as "/mnt/data" must be given in full.
            foreach (var disk in drives)
            {
                // This drive is disabled from custom settings
                if (options?.ContainsKey("DisabledDrives") == true && ((object[])options["DisabledDrives"]).Any(d => d.ToString().EqualsIgnoreCase(disk.Name.Split(':').First())) == true)
                {
                    continue;
                }

                // Size and free space are read only for fixed drives; removable, network and other
                // drive types are never measured.
                if (disk.DriveType == DriveType.Fixed)
                {
                    double freeSpacePercentage = (double)disk.TotalFreeSpace / disk.TotalSize;
                    // Example: 50 GB free of 500 GB gives freeSpacePercentage 0.1, so Evaluate
                    // receives 90 (percent used), while the message shows the free share formatted
                    // with P2 as a percentage.
                    var level = thresholds.Evaluate((1 - freeSpacePercentage) * 100);
                    if (level != HealthCheckLevel.Ok)
                    {
                        return new HealthCheck
                        {
                            Status = level,
                            Message = $"Disk free space is {freeSpacePercentage:P2} on {disk.Name}."
                        };
                    }
                }
                
            }

            return new HealthCheck
            {
                Status = HealthCheckLevel.Ok,
                Message = "Disk space is sufficient."
            };
        }

        public bool ShouldCheck(IServiceProvider serviceProvider)
        {
            return true;
        }
    }
}
