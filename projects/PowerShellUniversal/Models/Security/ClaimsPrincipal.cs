using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Security
{
    /// <summary>
    /// A serializable copy of a signed-in user: the identity name and every claim. It crosses
    /// process boundaries (gRPC, JSON) where System.Security.Claims.ClaimsPrincipal cannot.
    /// </summary>
    [DataContract]
    public class ClaimsPrincipal
    {
        [DataMember(Order = 1)]
        public ClaimsIdentity Identity { get; set; } = new ClaimsIdentity();

        [DataMember(Order = 2)]
        public List<Claim> Claims { get; set; } = new List<Claim>();
    }

    [DataContract]
    public class ClaimsIdentity
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }
    }

    [DataContract]
    public class Claim
    {
        [DataMember(Order = 1)]
        public string Type { get; set; }

        [DataMember(Order = 2)]
        public string Value { get; set; }

        [DataMember(Order = 3)]
        public string ValueType { get; set; }

        [DataMember(Order = 4)]
        public string Issuer { get; set; }

        [DataMember(Order = 5)]
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// The result a sign-in script or authenticator returns. Expired marks a correct password that
    /// has to be changed.
    /// </summary>
    [DataContract]
    public class AuthenticationResult
    {
        [DataMember(Order = 1)]
        public bool Success { get; set; }

        [DataMember(Order = 2)]
        public string UserName { get; set; }

        [DataMember(Order = 3)]
        public string ErrorMessage { get; set; }

        [DataMember(Order = 4)]
        public string InternalErrorMessage { get; set; }

        [DataMember(Order = 5)]
        public List<Claim> Claims { get; set; }

        [DataMember(Order = 6)]
        public bool Expired { get; set; }
    }

    /// <summary>
    /// The roles whose policies allowed the user.
    /// </summary>
    [DataContract]
    public class AuthorizationResult
    {
        [DataMember(Order = 1)]
        public IEnumerable<string> ValidRoles { get; set; }

        [DataMember(Order = 2)]
        public string InternalErrorMessage { get; set; }
    }
}
