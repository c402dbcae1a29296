// Stand-in for CyviRelAPI, the document server's COM API (see README, Stand-ins).
using System;

namespace CyviRelAPI
{
    /// <summary>
    /// A vault of the document server. Serializable, so each AppDomain gets a copy; the vault's state
    /// stays in one place, behind a store that derives from MarshalByRefObject.
    /// </summary>
    [Serializable]
    public partial class Vault
    {
    }
}
