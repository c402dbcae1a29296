// Stand-in for CyviRel.Common.Types.Acl: access rights and subjects.
namespace CyviRel.Common.Types.Acl
{
    public enum AccessControlEntrySubjectType
    {
        User,
        UserGroup
    }

    public enum ObjectAccess
    {
        Read
    }
}
