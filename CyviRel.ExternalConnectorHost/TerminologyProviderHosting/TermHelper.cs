/*
 * Collects related terms from a thesaurus for a base term, choosing which relations to include
 * from the flags.
 */
using CyviRel.Extensibility.Terminologies;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.TerminologyProviderHosting
{
    /// <summary>
    /// Helper Class for terms.
    /// </summary>
    public class TermHelper
    {
        /// <summary>
        /// Gets specific list of terms.
        /// </summary>
        /// <param name="baseTerm">Base term to find here.</param>
        /// <param name="flags">Flags to find by.</param>
        /// <param name="thesaurus">Thesarus to find terms from.</param>
        /// <returns>List of terms from thesarus.</returns>
        public static List<Term> GetTerms(string baseTerm, TermRelationFlags flags, IThesaurus thesaurus)
        {
            var result = new List<Term>();

            // A null base term gives an empty list, and an empty base term gives the root terms
            // and ignores the flags.
            if (baseTerm == null)
                return result;

            if (baseTerm.Length == 0)
            {
                result.AddRange(thesaurus.RootTerms);
            }
            else if (flags != null)
            {
                // With null flags nothing is added. Each set flag appends its terms in this fixed
                // order and duplicates are kept. For example, sub and synonym flags give all sub
                // terms, then all synonyms, even if one term appears in both.
                if (flags.HasSubTerms)
                {
                    result.AddRange(thesaurus.GetSubTerms(baseTerm));
                }
                if (flags.HasSuperTerms)
                {
                    result.AddRange(thesaurus.GetSuperTerms(baseTerm));
                }
                if (flags.HasInstanceTerms)
                {
                    result.AddRange(thesaurus.GetInstanceTerms(baseTerm));
                }
                if (flags.HasTypeTerms)
                {
                    result.AddRange(thesaurus.GetTypeTerms(baseTerm));
                }
                if (flags.HasAttributeTerms)
                {
                    result.AddRange(thesaurus.GetAttributeTerms(baseTerm));
                }

                if (flags.HasSynonymTerms)
                {
                    result.AddRange(thesaurus.GetSynonymTerms(baseTerm));
                }
            }

            // Always a new list, never null, owned by the caller.
            return result;
        }
    }
}
