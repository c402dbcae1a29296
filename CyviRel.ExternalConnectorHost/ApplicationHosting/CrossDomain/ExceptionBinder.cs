using System;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// Binds the types of an exception serialized in an application domain. An exception type
    /// that cannot be loaded in this domain, e.g. one defined by an application, is read as a
    /// <see cref="Exception"/>, which keeps its message, stack trace and inner exception.
    /// </summary>
    public class ExceptionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = null;
            try
            {
                type = Type.GetType(typeName + ", " + assemblyName, false);
            }
            catch (Exception)
            {
                // An unloadable assembly is treated like an unknown type.
            }

            if (type == null && typeName.EndsWith("Exception", StringComparison.Ordinal))
            {
                type = typeof(Exception);
            }
            return type;
        }
    }
}
