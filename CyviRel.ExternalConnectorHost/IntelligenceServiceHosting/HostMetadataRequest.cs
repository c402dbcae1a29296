using CyviRel.Extensibility.IntelligenceServices;
using System;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    /// <summary>
    /// The request the host passes to intelligence providers: the files to analyse, with the
    /// object version and property values that exist already, if any.
    /// </summary>
    [Serializable]
    public class HostMetadataRequest : MetadataRequest
    {
        public HostMetadataRequest(
            CyviRelAPI.PropertyValues existingPropertyValues,
            FileContentSourceCollection files,
            int objectType,
            CyviRelAPI.ObjVer existingObjectVersion,
            string customData)
            : base(files, objectType, customData)
        {
            this.ExistingPropertyValues = existingPropertyValues;
            this.ExistingObjectVersion = existingObjectVersion;
        }

        /// <summary>
        /// Gets the property values of the existing object; or <c>null</c> for a new object.
        /// </summary>
        public CyviRelAPI.PropertyValues ExistingPropertyValues { get; }

        /// <summary>
        /// Gets the existing object version; or <c>null</c> for a new object.
        /// </summary>
        public CyviRelAPI.ObjVer ExistingObjectVersion { get; }
    }
}
