/*
 * Holds Git synchronization settings as a stored model and an ordered data contract: remote,
 * branch, credentials, mode, bundle data and environment variables for Git.
 * GitEnvironmentVariables is an unmapped view over the stored GitEnvironmentVariable list and
 * carries the custom validation below.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace PowerShellUniversal
{
    [DataContract]
    public class GitSettings : IModel
    {
        [DataMember( Order = 1)]
        public long Id { get; set; }

        [DataMember( Order = 2)]
        public string Remote { get; set; }

        [DataMember( Order = 3)]
        public string Branch { get; set; }

        [DataMember( Order = 4)]
        public GitSyncBehavior SyncBehavior { get; set; }

        [DataMember( Order = 5)]
        [Obsolete]
        public GitInitBehavior InitBehavior { get; set; }

        [DataMember( Order = 6)]
        public string UserName { get; set; }

        [DataMember( Order = 7)]
        public string Password { get; set; }

        /// <summary>
        /// Interval starts at 1 when the settings are built with new.
        /// </summary>
        [DataMember( Order = 8)]
        public int Interval { get; set; } = 1;

        [DataMember( Order = 9)]
        public bool ExternalGit { get; set; }

        [DataMember( Order = 10)]
        [Obsolete]
        public bool ManualMode { get; set; }

        [DataMember( Order = 11)]
        public string ProxyUrl { get; set; }

        [DataMember( Order = 12)]
        public GitMode Mode { get; set; }

        /// <summary>
        /// JsonIgnore keeps the bundle bytes out of Newtonsoft JSON; the data contract still
        /// includes them.
        /// </summary>
        [DataMember( Order = 13)]
        [JsonIgnore]
        public byte[] Bundle { get; set; }

        [DataMember( Order = 14)]
        public DateTime BundleTimestamp { get; set; }

        [DataMember( Order = 15)]
        public string BundlePath { get; set; }

        [DataMember( Order = 16)]
        public bool UpdateSubmodules { get; set; }

        [DataMember(Order = 17)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 18)]
        public bool Paused { get; set; }
        
        [DataMember(Order = 19)]
        public string Name { get; set; }

        [DataMember(Order = 20)]
        public string GitSshKey { get; set; }

        /// <summary>
        /// NotMapped keeps the view out of the database mapping, and JsonProperty makes Newtonsoft
        /// serialize it.
        /// </summary>
        [NotMapped]
        [JsonProperty()]
        [CustomValidation(typeof(GitSettings), nameof(GitEnvironmentVariablesValid))]
        public IEnumerable<string> GitEnvironmentVariables 
        { 
            get => GitEnvironmentVariable;
            // Setting the view copies the sequence into a new list, so later changes to the
            // caller's collection do not reach these settings; assigning null makes the stored
            // list null.
            set => GitEnvironmentVariable = value == null ? null : new List<string>(value);
        }

        [DataMember( Order = 21)]
        public List<string> GitEnvironmentVariable { get; set; } = new List<string>();

        /// <summary>
        /// Returns Success when the value is not a string sequence, including null, and for an
        /// empty sequence; otherwise it fails on the first bad entry.
        /// </summary>
        public static ValidationResult GitEnvironmentVariablesValid(object item, ValidationContext context)
        {
            if (item is IEnumerable<string> values)
            {
                foreach (var value in values)
                {
                    // Splitting on '=' with empty parts removed must give exactly two parts.
                    // 'HOME=/tmp' passes; 'KEY=' and '=X' each give one part and 'A=B=C' gives
                    // three, so they fail. 'A==B' gives two parts and passes.
                    if (value.Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries).Length != 2)
                    {
                        return new ValidationResult("Git Environment Variables must be in format KEY=VALUE");
                    }
                }
            }

            return ValidationResult.Success;
        }
    }
}
