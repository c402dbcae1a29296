// Stand-in for CyviRel.Common.Types.Acl: access rights and subjects.
using System;

namespace CyviRel.Common.Types.Acl
{
    /// <summary>
    /// In the order of the server's native subject types.
    /// </summary>
    public enum AccessControlEntrySubjectType
    {
        Everyone,
        User,
        UserGroup,
        PseudoUser
    }

    public enum ObjectAccess
    {
        Read
    }

    [Serializable]
    public class AccessControlEntry
    {
        public AccessControlEntrySubject Subject { get; set; } = new AccessControlEntrySubject();

        public int Permissions { get; set; }
    }

    /// <summary>
    /// Whom an entry is for: a user or a group by id, or everyone.
    /// </summary>
    [Serializable]
    public class AccessControlEntrySubject
    {
        public AccessControlEntrySubjectType Type { get; set; }

        public SubjectData Data { get; set; } = new SubjectData();

        [Serializable]
        public class SubjectData
        {
            public int User { get; set; }

            public int Group { get; set; }
        }
    }
}
