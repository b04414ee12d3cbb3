using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>
    /// Represents a PowerShell Universal notebook.
    /// </summary>
    [DataContract]
    [SerializerHint("New-PSUNotebook")]
    [ModelDescription("An interactive Markdown document with PowerShell code blocks and a private execution session for each user.")]
    public class Notebook : IConfigurationNameModel
    {
        /// <summary>
        /// Gets the notebook ID.
        /// </summary>
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// Gets the notebook name.
        /// </summary>
        [DataMember(Order = 2)]
        [SerializerHint("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets the notebook description.
        /// </summary>
        [DataMember(Order = 3)]
        [SerializerHint("Description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets the Markdown content for the notebook.
        /// </summary>
        [DataMember(Order = 4)]
        [SerializerHint("Content")]
        public string Content { get; set; }

        /// <summary>
        /// Gets any search tags that have been added to the notebook.
        /// </summary>
        [DataMember(Order = 5)]
        [SerializerHint("Tags")]
        public IList<string> Tags { get; set; }

        /// <summary>
        /// Gets the name of the environment that hosts the notebook.
        /// </summary>
        [DataMember(Order = 6)]
        [SerializerHint("Environment")]
        public string Environment { get; set; }

        /// <summary>
        /// Gets the credential for the notebook.
        /// </summary>
        [DataMember(Order = 7)]
        [SerializerHint("Credential")]
        public string Credential { get; set; }

        /// <summary>
        /// Gets the computer for the notebook.
        /// </summary>
        [DataMember(Order = 8)]
        [SerializerHint("Computer")]
        public string Computer { get; set; }

        /// <summary>
        /// Order 9 is unused, so the serialized member order jumps from 8 to 10.
        /// </summary>
        [DataMember(Order = 10)]
        [SerializerHint("Identity")]
        public string Identity { get; set; }

        [DataMember(Order = 11)]
        [SerializerHint("Role")]
        public IList<string> Role { get; set; }

        /// <summary>
        /// Not mapped to storage; it is a view over Role, which is what gets persisted and hashed.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Roles
        {
            get { return Role; }
            // Copies the sequence into a list so Role can be stored, and a null value clears Role
            // instead of throwing.
            set { Role = value?.ToList(); }
        }

        [DataMember(Order = 12)]
        public bool ReadOnly { get; set; }
        
        [DataMember(Order = 13)]
        public string Module { get; set; }
        [DataMember(Order = 14)]
        public string Command { get; set; }
        [DataMember(Order = 15)]
        public string SourceModule { get; set; }
        [DataMember(Order = 16)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Builds a fingerprint that changes whenever any persisted field changes, so callers can
        /// tell whether a stored notebook was edited. Every field added to the model must also be
        /// added to the anonymous object below, or edits to it will not alter the revision.
        /// </summary>
        public string GetRevision()
        {
            // The result is a Base64 string of the 32-byte SHA-256 digest, so it is always 44
            // characters long; null fields serialize as JSON null and still hash consistently.
            using (var sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    this.Id,
                    this.Name,
                    this.Description,
                    this.Content,
                    this.Tags,
                    this.Environment,
                    this.Credential,
                    this.Computer,
                    this.Identity,
                    this.Role,
                    this.ReadOnly,
                    this.Module,
                    this.Command,
                    this.SourceModule,
                    this.SourceModuleBase
                })));

                // Convert byte array to a string   
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// Equality uses only Name, ignoring case, so "Setup" and "setup" count as the same
        /// notebook even when their Id or Content differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var child = obj as Notebook;

            return child != null && string.Equals(Name, child.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Must stay in step with Equals: the hash ignores case and treats a null Name as empty, so
        /// it never throws.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty);
        }

        public Notebook()
        {
        }
    }
}
