/*
 * Declares the COM-visible contract between a native host and a managed report viewer. The host
 * drives IMFManagedReport to place the viewer in a parent window, resize it, point it at a report
 * URL, signal context changes and tear it down. The IMFSSRSDataSource object passed to Initialize
 * supplies parameter values, credentials, display settings, localized text and refresh state, and
 * receives readiness and error notices. The enumerations carry layout, parameter-type and zoom
 * choices across that boundary as plain ints.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace CyviRel.Client.MFDashboardItf
{

	//
	// Declaration of public enumerations.
	//

	/// <summary>
	/// View orientation modes
	/// </summary>
	[ComVisible(true)]
	public enum ReportLayoutHint : int
	{
		/// <summary>
		/// Explicit values fix the integers that cross the COM boundary, so renumbering or
		/// reordering members would change what existing callers mean.
		/// </summary>
		Portrait = 0, 

		Landcsape = 1, 

		Floating = 2, 
	}

	[ComVisible(true)]
	public enum SSRSParamType : int
	{
		Boolean = 0, 

		DateTime = 1, 

		Float = 2, 

		Integer = 3, 

		String = 4, 
	}

	[ComVisible(true)]
	public enum SSRSZoomMode : int
	{
		FullPage = 0, 

		PageWidth = 1, 

		Percent = 2, 
	}


	//
	// Declaration of public structures.
	//

	[ComVisible(true)]
	public struct SSRSParameterInfo
	{
	}

	[ComVisible(true)]
	public struct SSRSParameterValue
	{
	}

	[ComVisible(true)]
	public struct SSRSParameterValueFixedArray
	{
	}


	//
	// Declaration of public interfaces.
	//

	[Guid("9F50DDC5-5152-5142-8050-B4A3E21AE1EA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMFManagedReport
	{
		// Functions
		void Initialize(IntPtr parentWindowHwnd, int posX, int posY, int width, int height, IMFSSRSDataSource paramDataSource, ReportLayoutHint layoutHint, int networkTimeoutMs, int renderingTimeoutMs, int timeoutRetryCount);

		void Uninitialize();

		void NotifyResize(int posX, int posY, int width, int height);

		void SetSSRSContent(string url);

		void NotifyContextChange();
	}

	/// <summary>
	/// Both interfaces derive only from IUnknown, so callers bind to methods by their position in
	/// declaration order. Inserting, removing or reordering members shifts every later slot.
	/// </summary>
	[Guid("947543EC-93C0-5686-A8F3-530AC1DC06DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMFSSRSDataSource
	{
		// Functions
		void GetParameterValues(int parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] SSRSParameterInfo[] parameterInfos, out int parameterValueCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] out SSRSParameterValue[] parameterValues);

		void GetParameterValues35(int parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] SSRSParameterInfo[] parameterInfos, out int parameterValueCount, out SSRSParameterValueFixedArray parameterValues);

		string GetLocalizedString(int resID);

		void GetReportAccessAccountDetails(out string username, out string domain, out string password, out bool useFormsAuthentication);

		void GetDisplayProperties(out bool defaults, out SSRSZoomMode zoomMode, out int zoomPercent, out bool paramsVisible);

		void SetDisplayProperties(SSRSZoomMode zoomMode, int zoomPercent, bool paramsVisible);

		void NotifyReportReady();

		void NotifyError(string error);

		void NotifyErrorHR(int error);

		void TriggerDatasetRefreshBasedOnURL(string url, out bool refreshStartedOrOngoing);

		void QueryRefreshState(string url, out bool isFinished);
	}
}
