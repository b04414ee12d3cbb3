/*
 * Describes one access rule that ties a Role to a target, named by ObjectId and ObjectType or by
 * Tag, with an AccessControlType. Equals and GetHashCode define identity by the rule's content
 * rather than by its Id. As a result, two rows that grant the same thing compare equal and hash
 * alike even when they are stored separately.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUAccessControl")]
    public class AccessControl : IConfigurationModel
    {
        [SerializerHint("Role")]
        public string Role { get; set; }

        [SerializerHint("ObjectId")]
        public string ObjectId { get; set; }

        [SerializerHint("ObjectType")]
        public AccessControlObjectType? ObjectType { get; set; }

        [SerializerHint("Type")]
        public AccessControlType Type { get; set; }

        [SerializerHint("Tag")]
        public string Tag { get; set; }

        public long Id { get; set; }
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Module, Command, SourceModule and SourceModuleBase also take no part in Equals or
        /// GetHashCode, so rules that differ only in these fields count as duplicates.
        /// </summary>
        public string Module { get; set; }
        public string Command { get; set; }
        public string SourceModule { get; set; }
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// The Role, ObjectId and Tag comparisons ignore case, and two nulls match. Id and ReadOnly
        /// are left out.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is AccessControl acl)
            {
                return string.Equals(acl.Role, Role, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(acl.ObjectId, ObjectId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(acl.Tag, Tag, StringComparison.OrdinalIgnoreCase) &&
                    acl.ObjectType == ObjectType &&
                    acl.Type == Type;
            }

            // Null and objects of any other type land here.
            return false;
        }

        /// <summary>
        /// Hashes the fields Equals compares and ignores case in strings, so entries that Equals
        /// treats as equal hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -1360495638;
            // A null Role adds 0. Otherwise the case-insensitive hash makes "Admin" and "ADMIN"
            // add the same value, which matches how Equals compares them.
            hashCode = hashCode * -1521134295 + (Role == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Role));
            hashCode = hashCode * -1521134295 + (ObjectId == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(ObjectId));
            // ObjectType is nullable, and GetHashCode on an empty nullable returns 0, so a rule
            // with no object type still hashes without throwing.
            hashCode = hashCode * -1521134295 + ObjectType.GetHashCode();
            hashCode = hashCode * -1521134295 + Type.GetHashCode();
            hashCode = hashCode * -1521134295 + (Tag == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Tag));
            return hashCode;
        }
    }
}
