// Stand-in for a third-party vault application: the base of its services, each described in application.json.
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Terminologies;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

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

        /// <summary>
        /// The terms the server gives for an instance of the service, as an extension method's
        /// answer; the input is BASETERM [RELATION,...] with the relations sub, super, instance,
        /// type, attribute, synonym.
        /// </summary>
        protected string GetTerms(IOperationContext operationContext, string instance, string input)
        {
            string[] words = input.Split(new[] { ' ' }, 2);
            string[] relations = words.Length > 1 ? words[1].Split(',') : new string[0];
            var flags = new TermRelationFlags
            {
                HasSubTerms = relations.Contains("sub"),
                HasSuperTerms = relations.Contains("super"),
                HasInstanceTerms = relations.Contains("instance"),
                HasTypeTerms = relations.Contains("type"),
                HasAttributeTerms = relations.Contains("attribute"),
                HasSynonymTerms = relations.Contains("synonym")
            };
            return string.Join(", ", this.Application.Context.ServerAccess.Terminology.GetTerms(operationContext, this, instance, words[0], flags).Select(t => t.Name));
        }
    }
}
