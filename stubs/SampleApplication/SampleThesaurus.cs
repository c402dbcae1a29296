// Stand-in for a third-party vault application's thesaurus: terms and their relations, from the settings of its intelligence service or folder connection.
using CyviRel.Extensibility.Terminologies;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SampleApplication
{
    /// <summary>
    /// The terms of an intelligence service or a folder connection: each term may list its "Sub"
    /// terms, "Instances", "Attributes" and "Synonyms"; super terms and type terms are read the
    /// other way round. The root terms are those that are no other term's sub term.
    /// </summary>
    public class SampleThesaurus : MarshalByRefObject, ITerminology, IThesaurus
    {
        private readonly JObject terms;

        public SampleThesaurus(JObject terms)
        {
            this.terms = terms;
        }

        public IThesaurus Thesaurus => this;

        public IEnumerable<Term> RootTerms => ToTerms(this.terms.Properties().Select(p => p.Name).Where(t => !this.GetSuperTerms(t).Any()));

        public IEnumerable<Term> GetSubTerms(string term) => this.Related(term, "Sub");

        public IEnumerable<Term> GetSuperTerms(string term) => this.Inverse("Sub", term);

        public IEnumerable<Term> GetInstanceTerms(string term) => this.Related(term, "Instances");

        public IEnumerable<Term> GetTypeTerms(string term) => this.Inverse("Instances", term);

        public IEnumerable<Term> GetAttributeTerms(string term) => this.Related(term, "Attributes");

        public IEnumerable<Term> GetSynonymTerms(string term) => this.Related(term, "Synonyms");

        private List<Term> Related(string term, string relation)
        {
            return ToTerms(((JArray)this.terms[term]?[relation] ?? new JArray()).Values<string>());
        }

        private List<Term> Inverse(string relation, string term)
        {
            return ToTerms(this.terms.Properties().Where(p => ((JArray)p.Value[relation] ?? new JArray()).Values<string>().Contains(term)).Select(p => p.Name));
        }

        private static List<Term> ToTerms(IEnumerable<string> names)
        {
            return names.Select(name => new Term { Name = name }).ToList();
        }
    }
}
