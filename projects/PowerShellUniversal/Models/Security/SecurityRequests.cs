using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Asks the security process to run the forms sign-in script for one user. Variables, headers
    /// and cookies of the sign-in request are made available to the script.
    /// </summary>
    [DataContract]
    public class AuthenticateRequest
    {
        [DataMember(Order = 1)]
        public string UserName { get; set; }

        [DataMember(Order = 2)]
        public string Password { get; set; }

        /// <summary>
        /// The sign-in script text.
        /// </summary>
        [DataMember(Order = 3)]
        public string Script { get; set; }

        [DataMember(Order = 4)]
        public string SecurityContextId { get; set; }

        [DataMember(Order = 5)]
        public List<Variable> Variables { get; set; } = new List<Variable>();

        [DataMember(Order = 6)]
        public List<KeyValue> Headers { get; set; } = new List<KeyValue>();

        [DataMember(Order = 7)]
        public List<KeyValue> Cookies { get; set; } = new List<KeyValue>();
    }

    /// <summary>
    /// The outcome of a sign-in script. Claims travel as JSON text.
    /// </summary>
    [DataContract]
    public class AuthenticateResponse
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
        public string Claims { get; set; }
    }

    /// <summary>
    /// Asks the security process which of the given role policies the user satisfies. The
    /// principal travels as JSON text.
    /// </summary>
    [DataContract]
    public class AuthorizationRequest
    {
        [DataMember(Order = 1)]
        public string ClaimsPrincipal { get; set; }

        [DataMember(Order = 2)]
        public List<AuthorizationScript> Scripts { get; set; } = new List<AuthorizationScript>();

        [DataMember(Order = 3)]
        public string UserInfo { get; set; }
    }

    /// <summary>
    /// One role policy to evaluate.
    /// </summary>
    [DataContract]
    public class AuthorizationScript
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// The role name, returned in ValidRoles when the policy allows.
        /// </summary>
        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Script { get; set; }
    }

    [DataContract]
    public class AuthorizationResponse
    {
        [DataMember(Order = 1)]
        public List<string> ValidRoles { get; set; } = new List<string>();

        [DataMember(Order = 2)]
        public string InternalErrorMessage { get; set; }
    }
}
