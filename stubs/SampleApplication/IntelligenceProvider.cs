// Stand-in for a third-party vault application's intelligence provider: suggests values for its terms from the words of a file's text.
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.AtomicIntelligenceProvider;
using CyviRel.Extensibility.IntelligenceServices;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SampleApplication
{
    /// <summary>
    /// A provider whose settings are its declaration (terms, timeout, ...), its "Name" (the
    /// instance id if none) and a "Weight" (1 if none). It suggests for each declared term the
    /// term's instances in the thesaurus that the files' words name (or their synonyms), each with
    /// its share of the term's words found, times the weight. Other applications may use it by
    /// its name.
    /// </summary>
    public class IntelligenceProvider : MarshalByRefObject, IIntelligenceProvider, IAtomicIntelligenceProvider, IDisposable
    {
        private readonly SampleThesaurus thesaurus;

        private readonly double weight;

        public IntelligenceProvider(string instance, JObject settings, SampleThesaurus thesaurus)
        {
            this.Name = (string)settings["Name"] ?? instance;
            this.Declaration = settings.ToObject<IntelligenceServiceDeclaration>();
            this.weight = (double?)settings["Weight"] ?? 1;
            this.thesaurus = thesaurus;
        }

        public string Name { get; }

        public string NameAsAtomicProvider => this.Name;

        public IntelligenceServiceDeclaration Declaration { get; }

        public bool Disposed { get; private set; }

        public MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request)
        {
            var words = request.Files.SelectMany(f => Regex.Matches(f.GetAsText(), @"\w+").Cast<Match>().Select(m => m.Value)).ToList();
            var result = new MetadataResult();
            foreach (string term in this.Declaration.Suggestions.Select(s => s.Term).Distinct())
            {
                var counts = this.thesaurus.GetInstanceTerms(term).ToDictionary(value => value.Name, value => words.Count(word =>
                    this.thesaurus.GetSynonymTerms(value.Name).Select(s => s.Name).Concat(new[] { value.Name }).Contains(word, StringComparer.OrdinalIgnoreCase)));
                double found = counts.Values.Sum();
                result.Suggestions.AddRange(counts.Where(c => c.Value > 0)
                    .Select(c => new TextValueMetadataSuggestion { Type = term, DisplayValue = c.Key, Confidence = this.weight * c.Value / found }));
            }
            return result;
        }

        public void Dispose()
        {
            this.Disposed = true;
        }
    }
}
