// Stand-in for CyviRel.Extensibility.IntelligenceServices, .Terminologies and .AtomicIntelligenceProvider: the metadata suggestion SDK.
using System;
using System.Collections.Generic;
using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// A service that offers intelligence providers, one per configured instance.
    /// </summary>
    public interface IIntelligenceService : IService
    {
        IEnumerable<string> GetConfiguredInstances();

        bool IsProviderEnabled(IOperationContext operationContext, string instance);

        IIntelligenceProvider CreateProvider(IOperationContext operationContext, string instance);

        ITerminology GetTerminology(IOperationContext operationContext, string instance);
    }

    public interface IIntelligenceProvider
    {
        string Name { get; }

        IntelligenceServiceDeclaration Declaration { get; }

        MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request);
    }

    [Serializable]
    public class IntelligenceServiceDeclaration
    {
        public bool Enabled { get; set; }

        public List<MetadataSuggestionDeclaration> Suggestions { get; set; } = new List<MetadataSuggestionDeclaration>();

        /// <summary>
        /// When set, a diagnostics text is suggested for this property.
        /// </summary>
        public int? DiagnosticsOutputPropertyDefId { get; set; }

        public uint TimeoutInSeconds { get; set; }

        public uint MaxNumberOfSuggestionsPerTerm { get; set; } = 10;
    }

    /// <summary>
    /// Which term a provider suggests, and onto what it maps: an object type or a property.
    /// </summary>
    [Serializable]
    public class MetadataSuggestionDeclaration
    {
        public TermMode Mode { get; set; }

        public int? TypeId { get; set; }

        public int? PropertyDefId { get; set; }

        public string Term { get; set; }

        public AdvancedSettings AdvancedSettings { get; set; }
    }

    [Serializable]
    public class AdvancedSettings
    {
    }

    /// <summary>
    /// What a provider gets to analyse: the files and the object being created.
    /// </summary>
    [Serializable]
    public class MetadataRequest
    {
        protected MetadataRequest(FileContentSourceCollection files, int objectType, string customData)
        {
            this.Files = files;
            this.ObjectType = objectType;
            this.CustomData = customData;
        }

        public FileContentSourceCollection Files { get; }

        public int ObjectType { get; }

        public string CustomData { get; }
    }

    [Serializable]
    public class MetadataResult
    {
        public List<MetadataSuggestion> Suggestions { get; set; } = new List<MetadataSuggestion>();
    }

    [Serializable]
    public class MetadataSuggestion
    {
        /// <summary>
        /// The term the suggestion is for.
        /// </summary>
        public string Type { get; set; }

        public double Confidence { get; set; }
    }

    [Serializable]
    public class TextValueMetadataSuggestion : MetadataSuggestion
    {
        public string DisplayValue { get; set; }
    }

    [Serializable]
    public class VaultReferenceMetadataSuggestion : MetadataSuggestion
    {
        public ObjID ObjId { get; set; }
    }

    public interface IFileContentSource
    {
        string GetAsText(int maxLength = int.MaxValue);
    }

    [Serializable]
    public class FileContentSourceCollection : List<IFileContentSource>
    {
    }
}

namespace CyviRel.Extensibility.AtomicIntelligenceProvider
{
    /// <summary>
    /// A provider that other applications can use by name.
    /// </summary>
    public interface IAtomicIntelligenceProvider
    {
        string NameAsAtomicProvider { get; }
    }
}

namespace CyviRel.Extensibility.Terminologies
{
    public enum TermMode
    {
        Object,
        PropertyValue
    }

    [Serializable]
    public class Term
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Which relations of a term to list.
    /// </summary>
    [Serializable]
    public class TermRelationFlags
    {
        public bool HasSubTerms { get; set; }

        public bool HasSuperTerms { get; set; }

        public bool HasInstanceTerms { get; set; }

        public bool HasTypeTerms { get; set; }

        public bool HasAttributeTerms { get; set; }

        public bool HasSynonymTerms { get; set; }
    }

    public interface IThesaurus
    {
        IEnumerable<Term> RootTerms { get; }

        IEnumerable<Term> GetSubTerms(string term);

        IEnumerable<Term> GetSuperTerms(string term);

        IEnumerable<Term> GetInstanceTerms(string term);

        IEnumerable<Term> GetTypeTerms(string term);

        IEnumerable<Term> GetAttributeTerms(string term);

        IEnumerable<Term> GetSynonymTerms(string term);
    }

    public interface ITerminology
    {
        IThesaurus Thesaurus { get; }
    }
}
