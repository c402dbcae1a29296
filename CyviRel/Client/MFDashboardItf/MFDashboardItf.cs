/*
 * Declares the COM contract between a report component and its host. The host calls
 * IMFManagedReport, and the component calls back through IMFSSRSDataSource. Initialize is the only
 * member that receives the callback object, along with the window handle, bounds, layout hint and
 * timeouts. Later calls resize the view, set a report URL or signal a context change. Through the
 * callback the component fetches parameters, account details and display settings, and reports
 * readiness, errors and refresh progress.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CyviRel.Common.Definitions;
namespace CyviRel.Client.MFDashboardItf
{
	#pragma warning disable CS0105, CS1591
	using static CyviRel.Common.Definitions.ComGuids;

	/// <summary>
	/// Helper to initialize native report viewer
	/// </summary>
	/// <include file="Documentation/MFDashboardItf_Documentation.xml" path="MFDashboardItf/Interfaces/IMFManagedReport/members/member[@name='M:Initialize']/*"/>
	[ Guid(UUID_STRING_IMFManagedReport) ]
	[ InterfaceType(ComInterfaceType.InterfaceIsIUnknown) ]
	public interface IMFManagedReport
	{
		/// <summary>
		/// Because the interface is IUnknown-based, native callers bind to each member by its
		/// vtable slot in declaration order, so reordering, inserting or removing members breaks
		/// them even when the names still match.
		/// </summary>
		void Initialize(System.IntPtr parentWindowHwnd, int posX, int posY, int width, int height, IMFSSRSDataSource paramDataSource, ReportLayoutHint layoutHint, int networkTimeoutMs, int renderingTimeoutMs, int timeoutRetryCount);
		void Uninitialize();
		/// <include file="Documentation/MFDashboardItf_Documentation.xml" path="MFDashboardItf/Interfaces/IMFManagedReport/members/member[@name='M:NotifyResize']/*"/>
		void NotifyResize(int posX, int posY, int width, int height);
		void SetSSRSContent(string url);
		void NotifyContextChange();
	};

	/// <summary>
	/// Datasource object passed to MFReportViewer_SSRS to allow the control to call back
	/// the application for connection parameters and progress notification.
	/// </summary>
	/// <include file="Documentation/MFDashboardItf_Documentation.xml" path="MFDashboardItf/Interfaces/IMFSSRSParamDataSource/members/member[@name='M:GetParameterValues']/*"/>
	/// <include file="Documentation/MFDashboardItf_Documentation.xml" path="MFDashboardItf/Interfaces/IMFSSRSParamDataSource/members/member[@name='M:QueryRefreshState']/*"/>
	/// <include file="Documentation/MFDashboardItf_Documentation.xml" path="MFDashboardItf/Interfaces/IMFSSRSParamDataSource/members/member[@name='M:TriggerDatasetRefreshBasedOnURL']/*"/>
	[ Guid(UUID_STRING_IMFSSRSParamDataSource) ]
	[ InterfaceType(ComInterfaceType.InterfaceIsIUnknown) ]
	public interface IMFSSRSDataSource
	{
		/// <summary>
		/// SizeParamIndex=0 tells the marshaller that the input array holds parameterInfoCount
		/// elements, and SizeParamIndex=2 sizes the returned array by parameterValueCount. A
		/// parameterInfoCount of 3 sends three infos, while the length of the returned array comes
		/// from whatever count the callee sets.
		/// </summary>
		void GetParameterValues(int parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] SSRSParameterInfo[] parameterInfos, out int parameterValueCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] out SSRSParameterValue[] parameterValues);
		void GetParameterValues35(int parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] SSRSParameterInfo[] parameterInfos, out int parameterValueCount, out SSRSParameterValueFixedArray parameterValues);
		string GetLocalizedString(int resID);
		void GetReportAccessAccountDetails(out string username, out string domain, out string password, out bool useFormsAuthentication);
		void GetDisplayProperties(out bool defaults, out SSRSZoomMode zoomMode, out int zoomPercent, out bool paramsVisible);
		void SetDisplayProperties(SSRSZoomMode zoomMode, int zoomPercent, bool paramsVisible);
		void NotifyReportReady();
		void NotifyError(string error);
		void NotifyErrorHR(int error);
		/// <summary>
		/// Both refresh methods are keyed by the report URL: this one reports whether a refresh
		/// started or is already running, and QueryRefreshState reports whether it has finished.
		/// </summary>
		void TriggerDatasetRefreshBasedOnURL(string url, out bool refreshStartedOrOngoing);
		void QueryRefreshState(string url, out bool isFinished);
	};

	[ ComVisible(true) ]
	public enum ReportLayoutHint
	{
		/// <summary>
		/// These explicit integers are what crosses the COM boundary, so member names can change
		/// but the values must stay fixed.
		/// </summary>
		Portrait = 0,
		Landcsape = 1,
		Floating = 2,
	};

	[ ComVisible(true) ]
	public enum SSRSParamType
	{
		Boolean = 0,
		DateTime = 1,
		Float = 2,
		Integer = 3,
		String = 4,
	};
	[ ComVisible(true) ]
	public enum SSRSZoomMode
	{
		FullPage = 0,
		PageWidth = 1,
		Percent = 2,
	};
#pragma warning restore CS0105, CS1591
}
