/*
 * Models a repository folder as a data contract that can form a tree through Children and Parent.
 * Path alone decides identity: Equals and GetHashCode both use it, and ToString returns it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    [ModelDescription("A filesystem folder discovered from the repository directory, used to organize scripts and other resources.")]
    public class Folder : IModel, INameModel
    {
        public Folder()
        {
            
        }

        /// <summary>
        /// Sets only Path; Name, Type and the other members keep their defaults, and Children
        /// starts as an empty list.
        /// </summary>
        public Folder(string path)
        {
            Path = path;
        }

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }


        /// <summary>
        /// Path returned to the client.
        /// </summary>
        [DataMember(Order = 3)]
        public string Path { get; set; }

        [DataMember(Order = 4)]
        public FolderType Type { get; set; }

        [DataMember(Order = 5)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 6)]
        public IList<Folder> Children { get; set; } = new List<Folder>();

        /// <summary>
        /// Parent folder, usually null, used to populate ParentId.
        /// </summary>
        [DataMember(Order = 7)]
        public Folder Parent { get; set; }
        /// <summary>
        /// ParentId and IdentityId have no DataMember, so they stay out of the data contract while
        /// Parent and Identity are included.
        /// </summary>
        public long? ParentId { get; set; }

        [DataMember(Order = 8)]
        public Identity Identity { get; set; }
        public long? IdentityId { get; set; }

        [DataMember(Order = 9)]
        public string Module { get; set; }

        /// <summary>
        /// Compares Path ordinally and case-sensitively. If either folder's Path is null the result
        /// is false, so a folder with a null Path is not even equal to itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ((obj is Folder c) && (c?.Path?.Equals(Path) ?? false));
        }

        public override int GetHashCode()
        {
            // A null Path falls back to the reference-based hash, which matches Equals treating
            // such a folder as unequal to every other.
            return Path?.GetHashCode() ?? base.GetHashCode();
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
