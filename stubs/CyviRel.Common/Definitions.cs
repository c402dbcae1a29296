// Stand-in for CyviRel.Common.Definitions.Identity, whose CommonEnums the host imports with "using static".
namespace CyviRel.Common.Definitions.Identity
{
    public static class CommonEnums
    {
    }
}
