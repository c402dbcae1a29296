using CyviRel.Common.Types;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost
{
    public partial interface IServerVaultDataAccess
    {
        /// <summary>
        /// Tells the server that an indexer of an external repository has changes or destructions waiting.
        /// </summary>
        void NotifyIndexers(IndexInfo indexInfo, IndexerEventType eventType);

        /// <summary>
        /// Tells the server that external objects changed in their repository during indexing.
        /// </summary>
        void NotifyObjectsChangedInRepository(List<ObjID> objIds);

        /// <summary>
        /// Gets the versions of external objects that the server knows, e.g. of objects gone from
        /// their repository; objects the server does not know are left out.
        /// </summary>
        List<ObjectVersionEx> SearchForObjectsById(CallInformation callInformation, List<ObjID> objIds);
    }
}
