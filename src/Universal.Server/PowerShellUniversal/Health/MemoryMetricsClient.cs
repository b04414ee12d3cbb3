/*
 * Gathers total, used and free physical memory in megabytes, from WMI's Win32_OperatingSystem on
 * Windows or from the output of free -m on Linux and macOS. When nothing can be read, such as no
 * process output, no WMI instance, or a platform that is neither, the result is a MemoryMetrics
 * with all fields zero.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace PowerShellUniversal.Health
{
    public class MemoryMetrics
    {
        public double Total;
        public double Used;
        public double Free;
    }

    public class MemoryMetricsClient
    {
        public MemoryMetrics GetMetrics()
        {
            // Any platform other than macOS or Linux takes the Windows path, which itself returns
            // zeros when not running on Windows.
            if (!IsUnix())
            {
                return GetWindowsMetrics();
            }
            else
            {
                return GetUnixMetrics();
            }
        }

        private bool IsUnix()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
                   RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        private static MemoryMetrics GetWindowsMetrics()
        {
            if(!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new MemoryMetrics();
            }

            foreach (ManagementObject managementObject in new ManagementClass("Win32_OperatingSystem").GetInstances())
            {
                // WMI reports both values in kilobytes, and integer division by 1024 gives whole
                // megabytes with truncation, so 8388604 KB becomes 8191 MB.
                ulong freeBytes = (ulong)managementObject.Properties["FreePhysicalMemory"].Value;
                freeBytes /= 1024;

                ulong totalBytes = (ulong)managementObject.Properties["TotalVisibleMemorySize"].Value;
                totalBytes /= 1024;

                var metrics = new MemoryMetrics();
                metrics.Total = totalBytes;
                metrics.Free = freeBytes;
                metrics.Used = metrics.Total - metrics.Free;
                return metrics;
            }

            return new MemoryMetrics();
        }

        private static MemoryMetrics GetUnixMetrics()
        {
            var processInfo = new ProcessStartInfo("free -m");
            processInfo.FileName = "/bin/bash";
            processInfo.Arguments = "-c \"free -m\"";
            processInfo.RedirectStandardOutput = true;

            string? result;
            using (var process = Process.Start(processInfo))
            {
                result = process?.StandardOutput.ReadToEnd();
                Console.WriteLine(result);
            }

            if(result == null)
            {
                return new MemoryMetrics();
            }

            // Line index 1 is the Mem: row of free -m. After empty entries are dropped, column 0
            // is the label and columns 1 to 3 are total, used and free in MiB, so "Mem: 7962 3021
            // 2110" gives 7962, 3021 and 2110.
            var lines = result.Split("\n")[1].Split(" ", StringSplitOptions.RemoveEmptyEntries);

            return new MemoryMetrics() { Total = double.Parse(lines[1]), Used = double.Parse(lines[2]), Free = double.Parse(lines[3]) };
        }
    }
}
