// Stand-in for a third-party vault application: creates the services its application.json lists.
using CyviRel.Extensibility.Applications;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SampleApplication
{
    /// <summary>
    /// A vault application whose services are the ones its definition file lists; each service
    /// entry names the class that implements it.
    /// </summary>
    public partial class SampleVaultApplication : MarshalByRefObject, IApplication
    {
        public IEnumerable<IService> Services { get; private set; }

        /// <summary>
        /// Gets the context the host gave the application at its last initialization.
        /// </summary>
        public IApplicationContext Context { get; private set; }

        public int InitializeCount { get; private set; }

        public int ReinitializeCount { get; private set; }

        public void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.Context = applicationContext;
            this.Services = this.CreateServices();
            this.InitializeCount++;
        }

        /// <summary>
        /// Reads the definition file again, so that changed service settings take effect.
        /// </summary>
        public void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.Context = applicationContext;
            this.Services = this.CreateServices();
            this.ReinitializeCount++;
        }

        public void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.Services = null;
        }

        /// <summary>
        /// Tells the state of the application: how often it was initialized and re-initialized,
        /// and the domain it runs in.
        /// </summary>
        public virtual string DescribeState()
        {
            return string.Format("{0}: {1}, initialized {2}, re-initialized {3}, in domain '{4}' with config {5}", this.Context.Name,
                this.Services == null ? "uninitialized" : "running", this.InitializeCount, this.ReinitializeCount,
                AppDomain.CurrentDomain.FriendlyName, Path.GetFileName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
        }

        private List<IService> CreateServices()
        {
            string folder = Path.GetDirectoryName(this.GetType().Assembly.Location);
            var definition = JObject.Parse(File.ReadAllText(Path.Combine(folder, "application.json")));
            return ((JArray)definition["Services"] ?? new JArray()).Cast<JObject>()
                .Select(s => (IService)Activator.CreateInstance(this.GetType().Assembly.GetType((string)s["Class"], true), this, s))
                .ToList();
        }
    }
}
