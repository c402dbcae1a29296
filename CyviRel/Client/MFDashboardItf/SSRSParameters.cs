using System.Runtime.InteropServices;
namespace CyviRel.Client.MFDashboardItf
{
	#pragma warning disable CS1591

	/// <summary>
	/// Describes one report parameter that IMFSSRSDataSource.GetParameterValues is asked to fill.
	/// </summary>
	[ ComVisible(true) ]
	[ StructLayout(LayoutKind.Sequential) ]
	public struct SSRSParameterInfo
	{
		[ MarshalAs(UnmanagedType.BStr) ]
		public string Name;
		public SSRSParamType Type;
	};

	/// <summary>
	/// The value of one report parameter, as text.
	/// </summary>
	[ ComVisible(true) ]
	[ StructLayout(LayoutKind.Sequential) ]
	public struct SSRSParameterValue
	{
		[ MarshalAs(UnmanagedType.BStr) ]
		public string Name;
		[ MarshalAs(UnmanagedType.BStr) ]
		public string Value;
	};

	/// <summary>
	/// The values of GetParameterValues35 in one fixed-size structure of 35 entries.
	/// </summary>
	[ ComVisible(true) ]
	[ StructLayout(LayoutKind.Sequential) ]
	public struct SSRSParameterValueFixedArray
	{
		[ MarshalAs(UnmanagedType.ByValArray, SizeConst = 35) ]
		public SSRSParameterValue[] Values;
	};
#pragma warning restore CS1591
}
