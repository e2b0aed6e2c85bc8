/*
 * Declares the native entry points that build the setup's logger and its bootstrapper application;
 * the logger that the first call returns is one of the inputs to the second.
 */
using ManagedSetupSupport;
using System.Runtime.InteropServices;
using StandardSetupTypeLib;

public class UnmanagedInspectSetupAppImpl
{
	/// <summary>
	/// Returns an HRESULT, which callers pass to Marshal.ThrowExceptionForHR; the logger comes back
	/// through the out parameter.
	/// </summary>
	[DllImport("InspectSetupAppImpl.dll", EntryPoint = "CreateLoggingImpl")]
	public static extern int CreateLoggingImpl([MarshalAs(UnmanagedType.Interface)] IBootstrapperEngineCustom engine,
												[MarshalAs(UnmanagedType.Interface)] out IStandardLogging standardLogging);

	/// <summary>
	/// The command is passed by ref, so the native side receives a pointer to it.
	/// </summary>
	[DllImport("InspectSetupAppImpl.dll", EntryPoint = "CreateSetupAppImpl")]
	public static extern int CreateSetupAppImpl( [MarshalAs(UnmanagedType.Interface)] IBootstrapperEngineCustom engine,
													ref Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Command command,
													[MarshalAs(UnmanagedType.Interface)] IStandardLogging standardLogging,
													[MarshalAs(UnmanagedType.Interface)] IStandardUI standardUI,
													[MarshalAs(UnmanagedType.Interface)] out Microsoft.Tools.WindowsInstallerXml.Bootstrapper.IBootstrapperApplication bootstrapperApplication
												);
}
