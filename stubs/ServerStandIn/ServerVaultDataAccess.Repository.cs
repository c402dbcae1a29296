// Stand-in for the document server's vault data access: what it keeps for repository connections.
using CyviRel.Common.Types;

namespace ServerStandIn
{
    public partial class ServerVaultDataAccess
    {
        public void RemoveExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string extensionName)
        {
            this.store.RemoveAuthentication(userId, userType, extensionName);
            this.store.Record(string.Format("RemoveExtensionAuthentication {0} {1} {2}", userId, userType, extensionName));
        }
    }
}
