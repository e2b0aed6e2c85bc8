using System;
using System.Runtime.InteropServices;

namespace StandardSetupTypeLib
{
    /// <summary>
    /// Logging of the setup, made by native code
    /// </summary>
    [ComImport]
    [Guid("9B0E3C8A-5D47-4F2E-8A61-3C2D7E9F1B40")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStandardLogging
    {
        /// <summary>
        /// Method order is the vtable the native side calls. Moving or inserting a method shifts
        /// every slot after it.
        /// </summary>
        void LogError([MarshalAs(UnmanagedType.LPWStr)] String message);
    }

    /// <summary>
    /// Setup window, as the native setup app drives it
    /// </summary>
    [ComImport]
    [Guid("6F2A4D19-8C3B-4E57-B1A0-7D5E2F8C9A63")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStandardUI
    {
        /// <summary>
        /// percentage is applied to a ProgressBar, so 0–100 is expected.
        /// </summary>
        void SetOverallProgress(Int32 percentage);

        /// <summary>
        /// hrStatus is an HRESULT, where a negative value means failure.
        /// </summary>
        void SetComplete(Int32 hrStatus);
    }
}
