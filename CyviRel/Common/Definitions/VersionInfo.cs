/*
 * Holds the product's version numbers and version-resource strings as constants, which are baked
 * into referencing assemblies at build time.
 */
namespace CyviRel.Common.Definitions
{
	public class VersionInfo
	{
		public const int M_MAJOR_VERSION = 18;
		public const int M_MINOR_VERSION = 9;
		public const int M_BUILD_NUMBER = 6801;
		public const int M_PATCH_NUMBER = 16;
		/// <summary>
		/// This string and the underscored one below repeat the four numbers above, so edit them
		/// together; nothing derives one from the others.
		/// </summary>
		public const string M_VERSION_STRING = "18.9.6801.16";
		public const string M_VERSION_STRING_WITH_UNDERSCORES = "18_9_6801_16";
		public const string M_VERSION_INFO_COMMENTS = "";
		public const string M_VERSION_INFO_COMPANY_NAME = "CyviRel Corporation";
		public const string M_VERSION_INFO_LEGAL_COPYRIGHT = "Copyright CyviRel Corporation";
		public const string M_VERSION_INFO_LEGAL_TRADEMARKS = "CyviRel is a registered trademark of CyviRel Corporation.";
		public const string M_VERSION_INFO_PRIVATE_BUILD = "";
		public const string M_VERSION_INFO_PRODUCT_NAME = "CyviRel";
		public const string M_VERSION_INFO_SPECIAL_BUILD = "";
	}
}
