// Stand-in for CyviRel.Extensibility.Authentication: authentication data that connectors keep per user.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.Authentication
{
    public enum ExtensionAuthenticationSpecialUserType
    {
        None,
        Administrator,
        ConnectorHost,
        ExternalInterface
    }

    [Serializable]
    public class AuthenticationProperties : Dictionary<string, string>
    {
        public AuthenticationProperties(IDictionary<string, string> properties)
            : base(properties)
        {
        }

        protected AuthenticationProperties(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// What an authentication provider needs to log a user in again.
    /// </summary>
    [Serializable]
    public class AuthenticationData
    {
        public AuthenticationData(string authenticationProvider, AuthenticationProperties data)
        {
            this.AuthenticationProvider = authenticationProvider;
            this.Data = data;
        }

        public string AuthenticationProvider { get; }

        public AuthenticationProperties Data { get; }
    }

    [Serializable]
    public class AuthenticationInfo
    {
        public string AuthenticationProvider { get; set; }
    }

    /// <summary>
    /// The authentication providers a connector offers, in order of preference.
    /// </summary>
    [Serializable]
    public class AuthenticationInfoCollection : List<AuthenticationInfo>
    {
    }

    /// <summary>
    /// Where a connector stores a user's authentication data; the host implements it.
    /// </summary>
    public interface IAuthenticationDataStore
    {
        void UpdateAuthenticationData(AuthenticationData data, string loginAccount);
    }
}
