/*
 * Server startup settings: repository path, connection string, certificate and ports. The ports
 * are nullable, so an unset port differs from 0.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace PowerShellUniversal
{
    public class ServerSettings
    {
        public string RepositoryPath { get; set; }
        public string ConnectionString { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public Int32? HttpsPort { get; set; }
        public Int32? HttpPort { get; set; }
    }
}
