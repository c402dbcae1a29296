using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Identifies the user a repository call runs as; equality and hash use only UserType and
    /// UserId, so two instances differing only in AuthenticationReason compare equal.
    /// </summary>
    public class EffectiveUser
    {
        public ExtensionAuthenticationSpecialUserType UserType { get; set; }
        public int UserId { get; set; }
        public AuthenticationReason AuthenticationReason { get; set; }

        public EffectiveUser(ExtensionAuthenticationSpecialUserType userType, int userId, AuthenticationReason reason)
        {
            UserType = userType;
            UserId = userId;
            AuthenticationReason = reason;
        }

        public override bool Equals(object obj)
        {
            var other = obj as EffectiveUser;
            if (other == null)
                return false;

            // Reached only for a non-null EffectiveUser, so the null check above already covers
            // obj being of another type.
            if (obj == this)
                return true;

            if (UserType != other.UserType)
                return false;
            if (UserId != other.UserId)
                return false;

            return true;
        }
        public override int GetHashCode()
        {
            // Multiplying by 23 keeps swapped combinations apart, e.g. type value 1 with id 2
            // gives 25 while type 2 with id 1 gives 47. Arithmetic overflow wraps since the
            // project does not enable checked arithmetic.
            return UserType.GetHashCode()* 23 + UserId.GetHashCode();
        }

        // NOTE: This cannot be a part of the extension method due to the misleading namespace recommendations
        public static AuthenticationReason ToAuthenticationReason(ExtensionAuthenticationSpecialUserType userType)
        {
            // Each special user type maps to exactly one reason; a new enum member must be added
            // here or it throws.
            switch (userType)
            {
                case ExtensionAuthenticationSpecialUserType.Anyone:
                    return AuthenticationReason.AnonymousView;
                case ExtensionAuthenticationSpecialUserType.Owner:
                    return AuthenticationReason.Owner;
                case ExtensionAuthenticationSpecialUserType.Vault:
                    return AuthenticationReason.Vault;
                case ExtensionAuthenticationSpecialUserType.Configured:
                    return AuthenticationReason.Configured;
                default:
                    throw new System.NotImplementedException(string.Format(ErrorStrings.AuthenticationForUserTypeNotImplemented, userType.ToString()));
            }
        }
    }
}
