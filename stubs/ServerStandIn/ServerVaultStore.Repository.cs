// Stand-in for the document server's own data of a vault: the associations of its users with repository subjects.
using CyviRel.Common.Types;
using System.Collections.Generic;

namespace ServerStandIn
{
    public partial class ServerVaultStore
    {
        /// <summary>
        /// The repository user and groups each vault user was last associated with, per connection.
        /// </summary>
        public List<UserAssociation> UserAssociations { get; set; } = new List<UserAssociation>();

        public void Associate(UserAssociation association)
        {
            lock (this)
            {
                this.UserAssociations.RemoveAll(a => a.UserId == association.UserId && a.ConnectionId == association.ConnectionId);
                this.UserAssociations.Add(association);
            }
            this.Save();
        }

        public void RemoveAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string extension)
        {
            lock (this)
            {
                this.ExtensionAuthentications.Remove(this.FindAuthentication(userId, userType, extension));
            }
            this.Save();
        }
    }

    public class UserAssociation
    {
        public int UserId { get; set; }

        public string ConnectionId { get; set; }

        public RepositoryAclSubject User { get; set; }

        /// <summary>
        /// Null when the groups are not associated.
        /// </summary>
        public List<RepositoryAclSubject> Groups { get; set; }
    }
}
