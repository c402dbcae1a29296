// Stand-in for the document server's vault data access: the metadata structure that metadata suggestions map onto.
using CyviRel.Common.Types;
using System.Collections.Generic;

namespace ServerStandIn
{
    public partial class ServerVaultDataAccess
    {
        public ObjectTypeBasic GetObjectType(int objectType)
        {
            return this.store.GetObjectType(objectType);
        }

        public List<Lookup> GetValueListItems(int valueList)
        {
            return this.store.GetValueListItems(valueList);
        }
    }
}
