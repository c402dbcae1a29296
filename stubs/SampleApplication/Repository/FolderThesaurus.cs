// Stand-in for a third-party repository connector: the thesaurus of a folder connection.
using CyviRel.Extensibility.Terminologies;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SampleApplication.Repository
{
    /// <summary>
    /// Terms with narrower terms, as the connection's settings list them (term: [narrower terms]).
    /// The root terms are those no other term lists.
    /// </summary>
    public class FolderThesaurus : MarshalByRefObject, IThesaurus
    {
        private readonly Dictionary<string, string[]> narrower;

        public FolderThesaurus(JObject terms)
        {
            this.narrower = terms.Properties().ToDictionary(p => p.Name, p => p.Value.Values<string>().ToArray());
        }

        public IEnumerable<Term> RootTerms => Terms(this.narrower.Keys.Where(t => !this.narrower.Values.Any(n => n.Contains(t))));

        public IEnumerable<Term> GetSubTerms(string term) => Terms(this.narrower.TryGetValue(term, out string[] terms) ? terms : new string[0]);

        public IEnumerable<Term> GetSuperTerms(string term) => Terms(this.narrower.Where(p => p.Value.Contains(term)).Select(p => p.Key));

        public IEnumerable<Term> GetInstanceTerms(string term) => new List<Term>();

        public IEnumerable<Term> GetTypeTerms(string term) => new List<Term>();

        public IEnumerable<Term> GetAttributeTerms(string term) => new List<Term>();

        public IEnumerable<Term> GetSynonymTerms(string term) => new List<Term>();

        private static List<Term> Terms(IEnumerable<string> names) => names.Select(n => new Term { Name = n }).ToList();
    }
}
