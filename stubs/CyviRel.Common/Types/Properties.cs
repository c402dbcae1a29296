// Stand-in for CyviRel.Common.Types: property values, metadata suggestions and call information.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types
{
    public enum DataType
    {
        Text,
        MultiLineText,
        Lookup
    }

    [Serializable]
    public class Lookup : ItemInfo
    {
        public ObjVerVersion Version { get; set; } = new ObjVerVersion();

        public override bool Equals(object obj)
        {
            return obj is Lookup other && ObjID.EqualityComparer.Equals(this.ObjID, other.ObjID) && this.Name == other.Name;
        }

        public override int GetHashCode()
        {
            return this.Name?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// A value with its data type. Equal by value: same data type, text and lookup.
    /// </summary>
    [Serializable]
    public class TypedValue
    {
        public TypedValue()
        {
        }

        /// <param name="value">A string for text types, a <see cref="Lookup"/> for lookups, or null.</param>
        public TypedValue(DataType dataType, object value)
        {
            this.DataType = dataType;
            if (value is Lookup lookup)
            {
                this.Value.Lookup = lookup;
            }
            else if (value is string || value == null)
            {
                this.Value.Text = (string)value;
            }
            else
            {
                throw new ArgumentException("Unsupported value type " + value.GetType(), nameof(value));
            }
        }

        public DataType DataType { get; set; }

        public ValueData Value { get; set; } = new ValueData();

        public static TypedValue Text(string text)
        {
            return new TypedValue(DataType.Text, text);
        }

        public override bool Equals(object obj)
        {
            return obj is TypedValue other && this.DataType == other.DataType
                && this.Value?.Text == other.Value?.Text && Equals(this.Value?.Lookup, other.Value?.Lookup);
        }

        public override int GetHashCode()
        {
            return unchecked((int)this.DataType * 397 ^ (this.Value?.Text?.GetHashCode() ?? 0) ^ (this.Value?.Lookup?.GetHashCode() ?? 0));
        }

        [Serializable]
        public class ValueData
        {
            public string Text { get; set; }

            public Lookup Lookup { get; set; }
        }
    }

    [Serializable]
    public class PropertyValue
    {
        public PropertyValue()
        {
        }

        public PropertyValue(int propertyDef, TypedValue value)
        {
            this.PropertyDef = propertyDef;
            this.Value = value;
        }

        public int PropertyDef { get; set; }

        public TypedValue Value { get; set; } = new TypedValue();
    }

    [Serializable]
    public class PropertyValueCollection : Collection<PropertyValue>
    {
    }

    public enum AutomaticPropertyValueType
    {
    }

    [Serializable]
    public class PropertyDef
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public DataType Datatype { get; set; }

        public bool IsBasedOnValueList { get; set; }

        public int ValueList { get; set; }

        public bool AllowForAllObjectTypes { get; set; }

        public int AllowedObjectType { get; set; }

        public AutomaticPropertyValueType AutomaticPropertyValueType { get; set; }

        public bool IsPredefinedPropertyDef { get; set; }

        public bool IsOwnerPropertyDef { get; set; }

        public bool IsDefaultPropertyDef { get; set; }

        public AccessControlList Acl { get; set; }
    }

    [Serializable]
    public class PropertyValueSuggestion
    {
        public PropertyValueSuggestion(string displayValue, PropertyValue propertyValue, float quality, bool createsNewValue)
        {
            this.DisplayValue = displayValue;
            this.PropertyValue = propertyValue;
            this.Quality = quality;
            this.CreatesNewValue = createsNewValue;
        }

        public string DisplayValue { get; set; }

        public PropertyValue PropertyValue { get; set; }

        public int PropertyDef => this.PropertyValue.PropertyDef;

        public TypedValue Value => this.PropertyValue.Value;

        public float Quality { get; set; }

        public bool CreatesNewValue { get; set; }
    }

    [Serializable]
    public class PropertyValueSuggestionCollection : Collection<PropertyValueSuggestion>
    {
        public PropertyValueSuggestionCollection()
        {
        }

        public PropertyValueSuggestionCollection(IList<PropertyValueSuggestion> suggestions)
            : base(suggestions)
        {
        }
    }

    [Serializable]
    public class StringCollection : Collection<string>
    {
    }

    [Serializable]
    public class AutomaticMetadataRequest
    {
        public IntegerCollection UploadSessionIds { get; set; } = new IntegerCollection();

        public int ObjectType { get; set; }

        public ObjVer ObjVer { get; set; } = new ObjVer();

        public string CustomData { get; set; }

        public StringCollection IntelligenceServices { get; set; } = new StringCollection();

        public PropertyValueCollection PropertyValues { get; set; } = new PropertyValueCollection();
    }

    [Serializable]
    public class AutomaticMetadataResult
    {
        public PropertyValueSuggestionCollection PropertyValueSuggestions { get; set; } = new PropertyValueSuggestionCollection();
    }

    [Serializable]
    public class NamedValue
    {
        public string Name { get; set; }

        public TypedValue Value { get; set; } = new TypedValue();
    }

    [Serializable]
    public class NamedValueCollection : Collection<NamedValue>
    {
    }

    [Serializable]
    public class ExtensionAuthenticationResponse
    {
        public string ConfigurationName { get; set; }

        public NamedValueCollection Output { get; set; } = new NamedValueCollection();
    }

    public enum ExtensionAuthenticationSpecialUserType
    {
        None,
        Anyone,
        Owner,
        Vault,
        Configured,
        ServiceAccount,
        Administrator,
        ConnectorHost,
        ExternalInterface
    }

    /// <summary>
    /// Who makes a call into the host.
    /// </summary>
    [Serializable]
    public class CallInformation
    {
        public int UserID { get; set; }

        public ExtensionAuthenticationSpecialUserType SpecialUserType { get; set; }

        public bool HasSession { get; set; }

        public byte[] SessionID { get; set; } = new byte[64];

        public Guid CallerActivityId { get; set; }

        public bool UserCanSeeAllObjects { get; set; }

        public bool UserCanEditAndDeleteAllObjects { get; set; }

        public bool UserCanSeeDeletedObjects { get; set; }

        public ClientCapabilities ClientCapabilities { get; set; } = new ClientCapabilities();
    }

    [Serializable]
    public class ClientCapabilities
    {
        public bool PropertyDefSearchabilitySupported { get; set; }

        public bool UnmanagedObjectsSupported { get; set; }

        public bool ExtensionAuthenticationDataPushSupported { get; set; }

        public bool CustomApiDataPushSupported { get; set; }

        public bool UnknownFileSizeSupported { get; set; }

        public bool TypedMetadataSuggestionsSupported { get; set; }
    }

    [Serializable]
    public class ServiceHostInitializationContext
    {
        public bool IntelligentMetadataLayerLicenseValid { get; set; }
    }

    [Serializable]
    public class RepositoryAclSubject
    {
        public string RepositoryDisplayName { get; set; }

        public string RepositoryName { get; set; }

        public string RepositorySubjectId { get; set; }

        public string RepositorySubjectName { get; set; }

        public Acl.AccessControlEntrySubjectType RepositorySubjectType { get; set; }

        public Acl.AccessControlEntrySubjectType InternalSubjectType { get; set; }

        public int InternalSubjectId { get; set; }
    }
}
