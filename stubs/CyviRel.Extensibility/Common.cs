// Stand-in for CyviRel.Extensibility.Common: the server's capabilities and error codes as applications see them.
using System;

namespace CyviRel.Extensibility.Common.ServerCapabilities
{
    [Serializable]
    public class IntelligenceServiceCapabilities
    {
        public virtual bool HostAcceptsTypedValueSuggestions => false;
    }

    [Serializable]
    public class RepositoryConnectorCapabilities
    {
    }
}

namespace CyviRel.Extensibility.Common.Exceptions
{
    public static class CyviRelException
    {
        /// <summary>
        /// The HRESULT of a server error code: failure bit, interface facility, and the code.
        /// </summary>
        public static int GetCyviRelErrorCode(uint code)
        {
            return unchecked((int)(0x80040000u | (code & 0xFFFFu)));
        }
    }
}
