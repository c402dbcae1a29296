/*
 * Collects COM identifiers as GUID strings without braces, read through using static so that
 * attributes such as Guid can take them. Names prefixed UUID_STRING_ or IID_STRING_ hold interface
 * and other type identifiers, and CLSID_STRING_ names hold class identifiers. Because they are
 * const, each value is copied into every referencing assembly at build time, so a change takes
 * effect only once those assemblies are rebuilt. The other COM party resolves interfaces and
 * classes by these exact values, so each must match what that side uses and stay distinct from the
 * rest.
 */
namespace CyviRel.Common.Definitions
{
	/// <summary>
	/// Only constants are declared, so no instance is needed. The using static import works on any
	/// class, so being non-static does not affect that access.
	/// </summary>
	public class ComGuids
	{
		/// <summary>
		/// Each value is a fixed identifier, not generated at run time. A malformed string surfaces
		/// as a FormatException only when a Guid is built from it, not at compile time.
		/// </summary>
		public const string UUID_STRING_MFIdentityNET = "6DBAC7E8-9CD8-5AA7-B010-EA4432CD427A";
		/// <summary>
		/// IMFManagedReport takes its IID from this value. If the other side used a different
		/// value, QueryInterface for that interface would fail with E_NOINTERFACE.
		/// </summary>
		public const string UUID_STRING_IMFManagedReport = "8109A569-0F13-5D4B-801C-158DD21C8DC9";
		/// <summary>
		/// This is the IID of the IMFSSRSDataSource interface, even though the constant's name says
		/// ParamDataSource, so trace that interface by this constant name.
		/// </summary>
		public const string UUID_STRING_IMFSSRSParamDataSource = "677E07EB-34A6-5871-AB1F-26298770A856";
		public const string UUID_STRING_MFManagedReport_TypeLib = "29033DC2-CC0C-5607-B693-C38AC273BAD4";
		/// <summary>
		/// CLSID_STRING_ entries identify creatable classes in COM terms, the kind of value given
		/// to CoCreateInstance or to a ComImport class's Guid attribute, unlike the interface
		/// identifiers around them.
		/// </summary>
		public const string CLSID_STRING_MFReportViewer_SSRS = "55B5F24C-7C04-57B8-B766-AD87E934D5BB";
		public const string UUID_STRING_MFPDFConverter_TypeLib = "86E47E46-C4CF-5586-851D-B10A45FCA825";
		public const string UUID_STRING_IMFPDFConverter = "EFBCC099-B83B-5395-ABD2-B6CAE7A0B243";
		public const string UUID_STRING_IMFMSGConverter = "30CFBCE8-B4BD-518A-9311-99C7228ACED3";
		public const string CLSID_STRING_MFPDFConverter = "ACBFB7BB-57A3-58BB-8A83-B2D8C32543C2";
		public const string UUID_STRING_MFPDFConverter_PDFPermissions = "23E2DE19-B955-5963-B267-D446C040E15B";
		public const string UUID_STRING_MFPDFConverter_PDFOptions = "25C157B5-10F2-5215-886E-E1D0ED3F03F0";
		public const string UUID_STRING_IMFReplicationTransport = "B37455F9-D191-5A08-A39E-B6A30F69F457";
		public const string CLSID_STRING_MFReplicationTransport = "9FFF9C0C-D591-53C0-A4EA-7F18A7637B01";
		public const string UUID_STRING_IMFSharedLocations = "D55029C3-2AAD-532C-BA68-A6BDAC1DC64C";
		public const string UUID_STRING_MFSharedLocations_TypeLib = "7B85F39D-87BF-5602-B30B-30F7124274A8";
		public const string CLSID_STRING_MFSharedLocations = "1F970B9C-6D42-58C2-8D07-82A76DF341B9";
		public const string UUID_STRING_MFAutoCADAddInMgd_TypeLib = "EC03AFE4-CBD7-5405-9B27-0477D75E931F";
		public const string UUID_STRING_MFExchangeEmailArchive_TypeLib = "6A463192-F2AB-566F-82BB-6CFD8425A718";
		public const string UUID_STRING_IMFClientAuthentication = "126D61DA-3B01-550D-A80C-4F01040E7E37";
		public const string UUID_STRING_IMFServerAuthentication = "3305C4BD-5CC2-543A-9442-4F30B3D472A5";
		public const string UUID_STRING_IMFAuthenticationPluginBridge = "09E1382D-9B34-54DD-BBC6-DB6702B83C85";
		public const string CLSID_STRING_MFAuthenticationPluginBridge = "E4619D5B-9FC8-598D-AC1A-33167DBFCB6E";
		public const string UUID_STRING_MFAuthenticationProvidersCore_TypeLib = "17F443B3-B58C-50CB-A99D-95F9B71AC9D7";
		public const string UUID_STRING_IMFStringDictionary = "62DE93E3-3407-5BB1-8774-A3180A8D821D";
		public const string CLSID_STRING_MFStringDictionary = "2DFBF8CB-5020-588E-B794-E4A60AE59587";
		public const string UUID_STRING_IMFStringList = "459AF12D-E7C0-504A-BF4D-1016EB95184B";
		public const string CLSID_STRING_MFStringList = "41DEA70E-DB04-5777-BD31-A260A3F4FDEC";
		public const string UUID_STRING_MFAuthenticationProviders_TypeLib = "B7B70161-0992-5B52-9B6E-2D686AA5DE82";
		public const string UUID_STRING_MFAuthenticationProvidersOAuth_TypeLib = "8C63C605-EE27-5FAE-8F5B-A94CD753E019";
		public const string UUID_STRING_MFAuthenticationPluginBridge_TypeLib = "9D0F89B2-07BF-5D7D-99F9-853CD0A5313C";
		public const string UUID_STRING_MFAuthenticationProvidersLDAP_TypeLib = "1111BBDC-5E87-51E0-8119-B36DFAB72AD4";
		public const string UUID_STRING_IMFSamlLoginHelper = "E71A7D12-2860-5F27-A2AE-0DCC0CD103F9";
		public const string CLSID_STRING_MFSamlLoginHelper = "8724889E-6EBE-5C40-AB9C-763E9F8D706C";
		public const string UUID_STRING_MFSamlLoginHelper_TypeLib = "92635315-7909-5661-8FA7-2C4862945398";
		public const string UUID_STRING_MFReplicationTransport_TypeLib = "90AECE90-AE40-59C0-932A-65271E61BB4E";
		public const string UUID_STRING_MFSynchronizationProviders_TypeLib = "81EC5758-59F0-5C32-8DA0-C5F34B9483C0";
		public const string UUID_STRING_MFSynchronizationPluginBridge_TypeLib = "1EEC82F6-812C-524D-A943-E0C345240A39";
		public const string CLSID_STRING_MFSynchronizationPluginBridge = "843D958F-D9FB-557B-AF15-E383AC7B35FB";
		public const string UUID_STRING_IMFSynchronizationPluginBridge = "8ECB53FE-248C-5462-9B97-F99663B8016C";
		public const string UUID_STRING_MFSynchronizationProvidersAzureAD_TypeLib = "CD710E17-E69E-5DAF-98A8-CA98D5DE4104";
		public const string UUID_STRING_MFSynchronizationProvidersLDAP_TypeLib = "BD024BC7-7C1C-58ED-8C6C-AFF9FDC0642D";
		public const string UUID_STRING_IMFSynchronization = "3D7EA882-4656-5AC0-AD37-8E2FC014B02F";
		public const string UUID_STRING_IMFSynchronizationStringList = "CDDF9B86-8815-59A9-BF44-C800150D59EA";
		public const string CLSID_STRING_MFSynchronizationStringList = "73CF32AC-0879-5DD7-A7FA-BBA7484C1D05";
		public const string UUID_STRING_IMFSynchronizationStringDictionary = "CF562AE9-1F66-536E-B882-CB7758750040";
		public const string CLSID_STRING_MFSynchronizationStringDictionary = "DD3E55E6-096A-5422-B53C-8F96BCA44EBC";
		public const string UUID_STRING_MFSynchronization_ExternalGroupImportMode = "D3A37324-9425-5678-A601-0CCC0E3345D3";
		public const string UUID_STRING_FileExtractor_MFFileInformationExtractor_TypeLib = "39A35AC2-8063-512E-9B0F-6190DE8364C6";
		public const string UUID_STRING_FileExtractor_FieldType = "73D9F574-6517-5745-8705-29C1D14DDC77";
		public const string UUID_STRING_FileExtractor_EmailImportance = "6DF27A94-313D-5537-8701-CE763906088D";
		public const string UUID_STRING_FileExtractor_EmailSensitivity = "F15B44AE-E090-53DE-B50A-EF029499DB37";
		public const string UUID_STRING_FileExtractor_FileType = "D376C164-4203-51C6-92E1-87F111955EDB";
		public const string CLSID_STRING_FileExtractor_FileInformation = "1C786801-A58F-564B-A431-A85B4711CBF4";
		/// <summary>
		/// The IID_STRING_ prefix here and UUID_STRING_ elsewhere bring no different handling: both
		/// are plain strings, and their use decides whether they name an interface, class or
		/// library.
		/// </summary>
		public const string IID_STRING_FileExtractor_IMFFileInformation = "78A0436D-7DAB-5F46-807F-3529D7C372FA";
		public const string CLSID_STRING_FileExtractor_FileInformationExtractor = "8DBE6221-2272-55CF-B821-AF33F214A81C";
		public const string IID_STRING_FileExtractor_IMFFileInformationExtractor = "3A08C3BE-5DB0-5544-8131-9753739C3D63";
		public const string UUID_STRING_FileMetadataSync_TypeLib = "AC27CA0F-C298-5DB5-AA41-DFC1D1E42A79";
		public const string IID_STRING_FileMetadataSync_IFileMetadataUpdater = "727723D8-B39A-509B-9169-6195291107E2";
		/// <summary>
		/// A new entry needs a freshly generated GUID, since reusing or editing one from this list
		/// would give two types the same identity.
		/// </summary>
		public const string CLSID_STRING_FileMetadataSync_FileMetadataUpdater = "D1312DC9-1A14-5F9B-A917-861326B13E5B";
	}
}
