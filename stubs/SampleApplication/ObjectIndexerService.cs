// Stand-in for a third-party vault application's object indexer service: one indexer configured in application.json, and extension methods that call the server's object indexer operations.
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ObjectIndexer;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SampleApplication
{
    /// <summary>
    /// Offers one object indexer: its settings give the indexer's id ("IndexerId"), its index
    /// file in the application folder ("IndexFile") and its configuration ("Configuration").
    /// Its extension methods each call one object indexer operation of the server on their input.
    /// </summary>
    public class ObjectIndexerService : SampleService, IObjectIndexerService, IExtensionMethodTarget
    {
        public ObjectIndexerService(SampleVaultApplication application, JObject settings)
            : base(application, settings)
        {
        }

        public IEnumerable<IObjectIndexer> ObjectIndexers => new List<IObjectIndexer>
        {
            new FileObjectIndexer((string)this.Settings["IndexerId"], this.Settings["Configuration"].ToObject<IndexerConfiguration>(),
                Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), (string)this.Settings["IndexFile"]))
        };

        /// <summary>
        /// Every method may be called.
        /// </summary>
        public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            return true;
        }

        public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            IObjectIndexerOperations objectIndexers = this.Application.Context.ServerAccess.ObjectIndexes;
            switch (method)
            {
                case "optionschange":
                    objectIndexers.NotifyIndexingOptionsChange(input);
                    break;
                case "structurechange":
                    objectIndexers.NotifyVaultStructureChange(input);
                    break;
                case "reset":
                    objectIndexers.ResetObjectIndexerState(input);
                    break;
                case "refresh":
                    objectIndexers.RefreshObjectIndexers();
                    break;
                case "resetrefresh":
                    // INDEXERID ...
                    objectIndexers.ResetAndRefreshObjectIndexers(input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList());
                    break;
                default:
                    throw new ArgumentException("No extension method " + method);
            }
            return "requested";
        }
    }
}
