// Stand-in for the document server's vault data access: the notifications of repository indexers and the external objects the server indexed.
using CyviRel.Common.Types;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public partial class ServerVaultDataAccess
    {
        public void NotifyIndexers(IndexInfo indexInfo, IndexerEventType eventType)
        {
            this.store.Record(string.Format("NotifyIndexers {0} {1} {2}", indexInfo.ExternalRepository, indexInfo.IndexedDataType, eventType));
        }

        public void NotifyObjectsChangedInRepository(List<ObjID> objIds)
        {
            this.store.Record("NotifyObjectsChangedInRepository " + string.Join(" ", objIds.Select(o => o.Type + ":" + o.RepositoryConnectionId + o.RepositoryItemId)));
        }

        public List<ObjectVersionEx> SearchForObjectsById(CallInformation callInformation, List<ObjID> objIds)
        {
            return this.store.FindIndexed(objIds);
        }
    }
}
