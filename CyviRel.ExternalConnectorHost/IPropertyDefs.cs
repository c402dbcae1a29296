using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// The vault's property definitions by id, as the server gives them.
    /// </summary>
    public interface IPropertyDefs
    {
        /// <summary>
        /// Gets the property definition with the given id.
        /// </summary>
        /// <param name="propertyDefId">The id.</param>
        /// <returns>The property definition; or <c>null</c> if the vault has none with that id.</returns>
        PropertyDef this[int propertyDefId] { get; }
    }
}
