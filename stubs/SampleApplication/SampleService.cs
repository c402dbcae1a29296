// Stand-in for a third-party vault application: the base of its services, each described in application.json.
using CyviRel.Extensibility.Applications;
using Newtonsoft.Json.Linq;
using System;

namespace SampleApplication
{
    /// <summary>
    /// A service of a sample application. Its entry in the application definition names its
    /// class, GUID and name; the rest of the entry is the service's own settings.
    /// </summary>
    public abstract class SampleService : MarshalByRefObject, IService
    {
        protected SampleService(SampleVaultApplication application, JObject settings)
        {
            this.Application = application;
            this.Settings = settings;
            this.Guid = Guid.Parse((string)settings["Guid"]);
            this.Name = (string)settings["Name"];
        }

        public Guid Guid { get; }

        public string Name { get; }

        protected SampleVaultApplication Application { get; }

        protected JObject Settings { get; }
    }
}
