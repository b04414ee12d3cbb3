/*
 * Exposes the directory that holds this assembly's file, computed once when the type is first
 * used.
 */
using Microsoft.AspNetCore.Hosting.Server.Features;
using System.IO;
using System.Security.Cryptography;

namespace PowerShellUniversal
{
    public class ServerUtilities
    {
        public static string EntryPointLocation { get; } = new FileInfo(typeof(ServerUtilities).Assembly.Location).DirectoryName!;
    }
}
