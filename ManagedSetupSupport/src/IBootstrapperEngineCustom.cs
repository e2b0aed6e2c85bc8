/*
 * Declares the bootstrapper engine's COM interface for managed callers, as an IUnknown-based
 * interface whose method order sets the vtable slots, so inserting or reordering a method shifts
 * every later call to the wrong native entry. Methods without PreserveSig turn a failing HRESULT
 * into an exception. Those with PreserveSig return the HRESULT as an int, which lets callers
 * handle codes such as a buffer that is too small, or a missing variable, without catching
 * exceptions.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ManagedSetupSupport
{
    /// <summary>
    /// Bootstrapper engine as native code calls it (the order of IBootstrapperEngine.h)
    /// </summary>
    [ComVisible(true)]
    [Guid("4C1E5B5E-2F0B-4D7A-9E63-6B7B2A8E5C31")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBootstrapperEngineCustom
    {
        /// <summary>
        /// A failing HRESULT surfaces as a COMException, not a return value.
        /// </summary>
        void GetPackageCount(out int pcPackages);

        [PreserveSig]
        int GetVariableNumeric([MarshalAs(UnmanagedType.LPWStr)] String wzVariable, out long pllValue);

        /// <summary>
        /// The raw IntPtr lets the caller pass its own unmanaged buffer, or IntPtr.Zero, with
        /// pcchValue carrying the size in characters both ways.
        /// </summary>
        [PreserveSig]
        int GetVariableString([MarshalAs(UnmanagedType.LPWStr)] String wzVariable, IntPtr wzValue, ref int pcchValue);

        /// <summary>
        /// The version is passed packed into one 64-bit value.
        /// </summary>
        [PreserveSig]
        int GetVariableVersion([MarshalAs(UnmanagedType.LPWStr)] String wzVariable, out long pqwValue);

        /// <summary>
        /// With [Out], the marshaller copies the native characters back into the StringBuilder
        /// after the call; pcchOut is read and written back.
        /// </summary>
        [PreserveSig]
        int FormatString([MarshalAs(UnmanagedType.LPWStr)] String wzIn, [Out] StringBuilder wzOut, ref int pcchOut);

        [PreserveSig]
        int EscapeString([MarshalAs(UnmanagedType.LPWStr)] String wzIn, [Out] StringBuilder wzOut, ref int pcchOut);

        /// <summary>
        /// UnmanagedType.Bool marshals the result as a four-byte Win32 BOOL.
        /// </summary>
        void EvaluateCondition([MarshalAs(UnmanagedType.LPWStr)] String wzCondition, [MarshalAs(UnmanagedType.Bool)] out bool pf);

        void Log(LogLevel level, [MarshalAs(UnmanagedType.LPWStr)] String wzMessage);

        void SendEmbeddedError(Int32 dwErrorCode, [MarshalAs(UnmanagedType.LPWStr)] String wzMessage, Int32 dwUIHint, out Int32 pnResult);

        void SendEmbeddedProgress(Int32 dwProgressPercentage, Int32 dwOverallProgressPercentage, out Int32 pnResult);

        /// <summary>
        /// SizeParamIndex 5 is the zero-based position of cbHash, so the marshaller takes the hash
        /// array's length from that parameter.
        /// </summary>
        void SetUpdate([MarshalAs(UnmanagedType.LPWStr)] String wzLocalSource, [MarshalAs(UnmanagedType.LPWStr)] String wzDownloadSource, long qwValue, UpdateHashType hashType, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] Byte[] rgbHash, int cbHash);

        void SetLocalSource([MarshalAs(UnmanagedType.LPWStr)] String wzPackageOrContainerId, [MarshalAs(UnmanagedType.LPWStr)] String wzPayloadId, [MarshalAs(UnmanagedType.LPWStr)] String wzPath);

        void SetDownloadSource([MarshalAs(UnmanagedType.LPWStr)] String wzPackageOrContainerId, [MarshalAs(UnmanagedType.LPWStr)] String wzPayloadId, [MarshalAs(UnmanagedType.LPWStr)] String wzUrl, [MarshalAs(UnmanagedType.LPWStr)] String wzUser, [MarshalAs(UnmanagedType.LPWStr)] String wzPassword);

        void SetVariableNumeric([MarshalAs(UnmanagedType.LPWStr)] String wzVariable, long llValue);

        /// <summary>
        /// The caller allocates and frees the string at wzValue.
        /// </summary>
        void SetVariableString([MarshalAs(UnmanagedType.LPWStr)] String wzVariable, IntPtr wzValue);

        void SetVariableVersion([MarshalAs(UnmanagedType.LPWStr)] String wzVariable, long qwValue);

        void CloseSplashScreen();

        void Detect(IntPtr hwndParent);

        void Plan(LaunchAction action);

        /// <summary>
        /// PreserveSig hands the HRESULT back to the caller instead of throwing.
        /// </summary>
        [PreserveSig]
        int Elevate(IntPtr hwndParent);

        void Apply(IntPtr hwndParent);

        void Quit(Int32 dwExitCode);

        void LaunchApprovedExe(IntPtr hwndParent, [MarshalAs(UnmanagedType.LPWStr)] String wzApprovedExeForElevationId, [MarshalAs(UnmanagedType.LPWStr)] String wzArguments, Int32 dwWaitForInputIdleTimeout);
    }
}
