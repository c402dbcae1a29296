// Stand-in for CyviRel.Internal.ComInterface: metadata for the generator of the native COM wrappers.
using System;

namespace CyviRel.Internal.ComInterface
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ComInterfaceAttribute : Attribute
    {
        public string Name { get; set; }

        public string Guid { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ComInterfaceMemberAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ComInterfaceParameterAttribute : Attribute
    {
        public string CliTypeName { get; set; }

        public bool IsArray { get; set; }

        public string CliToManagedMethod { get; set; }
    }
}
