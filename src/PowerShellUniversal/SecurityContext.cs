using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Only members marked DataMember are serialized, and their Order values fix the element order.
    /// </summary>
    [DataContract]
    public class SecurityContext
    {

        public const string PowerShellUniversal = "PowerShell Universal";

        /// <summary>
        /// Every context gets a fresh Id and an empty delegation list. Roles and Permissions keep
        /// their empty initializers.
        /// </summary>
        public SecurityContext()
        {
            Id = Guid.NewGuid();

            _delegationRoles = new();
        }

        /// <summary>
        /// Builds a new SecurityContext for a user based on their identity and roles
        /// </summary>
        /// <param name="identity">The user identity</param>
        /// <param name="roles">The user roles</param>
        /// <param name="permissions">The user permissions</param>
        public SecurityContext(Identity identity, IEnumerable<string> roles, IEnumerable<string> permissions, IEnumerable<string> delegationRoles = null)
        {
            Id = Guid.NewGuid();
            Identity = identity;
            // A null argument stores null here and overrides the empty-list initializer. The same
            // applies to Permissions below.
            Roles = roles?.ToList();
            Permissions = permissions?.ToList();
            // Falls back to roles, then to an empty list. For example, roles [Admin] with no
            // delegationRoles gives DelegationRoles [Admin].
            _delegationRoles = (delegationRoles ?? roles)?.ToList() ?? new();
        }

        /// <summary>
        /// The unique ID of the context
        /// </summary>
        [DataMember(Order = 1)]
        public Guid Id { get; private set; }

        /// <summary>
        /// The user the context is for
        /// </summary>
        [DataMember(Order = 2)]
        public Identity Identity { get; private set; }

        /// <summary>
        /// The roles the user has.
        /// </summary>
        [DataMember(Order = 3)]
        public List<string> Roles { get; private set; } = new();

        /// <summary>
        /// The permissions the user has. Used to control access to resources
        /// </summary>
        [DataMember(Order = 4)]
        public List<string> Permissions { get; private set; } = new();


        /// <summary>
        /// Serialized under the public property's name. If the member is missing on read, the field
        /// can be null.
        /// </summary>
        [DataMember(Order = 5, Name = "DelegationRoles")]
        private List<string> _delegationRoles;

        /// <summary>
        /// Gets the user's roles who created the token used to authenticate. This can be different from the user's current roles.
        /// </summary>
        [IgnoreDataMember]
        public IReadOnlyList<string> DelegationRoles => (IReadOnlyList<string>)_delegationRoles?.AsReadOnly() ?? Array.Empty<string>();
    }
}
