using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ManagedSetupSupport
{
    /// <summary>
    /// COM wrapper for bootstrapper engine
    /// </summary>
    public class EngineWrapper : MarshalByRefObject, IBootstrapperEngineCustom
    {
        /// <summary>
        /// HRESULTs returned to native callers through the PreserveSig methods.
        /// </summary>
        internal const int E_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);
        internal const int E_CANCELLED = unchecked((int)0x800704c7);

        /// <summary>
        /// All calls go to this engine and run on whichever thread the native caller uses.
        /// </summary>
        Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine m_engine;

        /// <summary>
        /// Constructor
        /// </summary>
        public EngineWrapper(Engine engine)
        {
            m_engine = engine;
        }

        /// <summary>
        /// Value of number of packages
        /// </summary>
        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = m_engine.PackageCount;
        }

        /// <summary>
        /// Value of a numeric variable
        /// </summary>
        public int GetVariableNumeric(String wzVariable, out long pllValue)
        {
            // Zeroed first, so the out value is defined even when the lookup throws.
            pllValue = 0;

            try
            {
                pllValue = m_engine.NumericVariables[wzVariable];
            }
            catch (Exception ex)
            {
                // The HRESULT is taken from the exception. This includes the E_INSUFFICIENT_BUFFER
                // raised by the conversion helpers.
                return Marshal.GetHRForException(ex);
            }

            return 0;

        }

        /// <summary>
        ///  Value of a string variable
        /// </summary>
        public int GetVariableString(String wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            try
            {
                var value = m_engine.StringVariables[wzVariable];
                ConvertStringToNativeIntPtr(value, ref wzValue, ref pcchValue);
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }

            return 0;
        }

        /// <summary>
        /// Value of a version variable
        /// </summary>
        public int GetVariableVersion(String wzVariable, out long pqwValue)
        {
            pqwValue = 0;
            try
            {
                pqwValue = Engine.VersionToLong(Engine.NormalizeVersion(m_engine.VersionVariables[wzVariable]));
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }

            return 0;
        }

        /// <summary>
        /// formatted string value
        /// </summary>
        public int FormatString(  String wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            try
            {
                var value = m_engine.FormatString(wzIn);
                ConvertStringToNativeStringBuilder(value, ref wzOut, ref pcchOut);
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }

            return 0;
        }

        /// <summary>
        /// escaped string value
        /// </summary>
        public int EscapeString(  String wzIn,StringBuilder wzOut,ref int pcchOut)
        {
            try
            {
                var value = m_engine.EscapeString(wzIn);
                ConvertStringToNativeStringBuilder(value, ref wzOut, ref pcchOut);
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }

            return 0;
        }

        /// <summary>
        /// evaluate a condition string
        /// </summary>
        public void EvaluateCondition(  String wzCondition,out bool pf)
        {
            pf = m_engine.EvaluateCondition(wzCondition);
        }

        /// <summary>
        /// Write to log
        /// </summary>
        public void Log(  LogLevel level,  String wzMessage)
        {
            m_engine.Log(level, wzMessage);
        }

        /// <summary>
        /// Send error back to ba
        /// </summary>
        public void SendEmbeddedError(  Int32 dwErrorCode,  String wzMessage,  Int32 dwUIHint,out Int32 pnResult)
        {
            pnResult = m_engine.SendEmbeddedError(dwErrorCode, wzMessage, dwUIHint);
        }

        /// <summary>
        /// Send progress back to ba
        /// </summary>
        public void SendEmbeddedProgress(  Int32 dwProgressPercentage,  Int32 dwOverallProgressPercentage,out Int32 pnResult)
        {
            pnResult = m_engine.SendEmbeddedProgress(dwProgressPercentage,dwOverallProgressPercentage);
        }

        /// <summary>
        /// Set update locations
        /// </summary>
        public void SetUpdate(  String wzLocalSource,  String wzDownloadSource,  long qwValue,  UpdateHashType hashType,  Byte[] rgbHash,  int cbHash)
        {
            // cbHash is not passed on. It only gives the marshaler the length of rgbHash.
            m_engine.SetUpdate(wzLocalSource,wzDownloadSource,qwValue,hashType,rgbHash);
        }

        /// <summary>
        /// Set the local source path 
        /// </summary>
        public void SetLocalSource(  String wzPackageOrContainerId,  String wzPayloadId,  String wzPath)
        {
            m_engine.SetLocalSource(wzPackageOrContainerId,wzPayloadId,wzPath);
        }

        /// <summary>
        /// Sets the remote download source for a container or payload.
        /// </summary>
        public void SetDownloadSource( String wzPackageOrContainerId,  String wzPayloadId,  String wzUrl,  String wzUser,  String wzPassword)
        {
            m_engine.SetDownloadSource(wzPackageOrContainerId,wzPayloadId,wzUrl,wzUser,wzPassword);
        }

        /// <summary>
        /// Sets numeric variable
        /// </summary>
        public void SetVariableNumeric(  String wzVariable,  long llValue)
        {
            m_engine.NumericVariables[wzVariable] = llValue;
        }

        /// <summary>
        /// Sets string variable
        /// </summary>
        public void SetVariableString(  String wzVariable,   IntPtr wzValue)
        {
            // Reads a null-terminated UTF-16 string from the native pointer.
            m_engine.StringVariables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        /// <summary>
        /// Sets version variable
        /// </summary>
        public void SetVariableVersion(  String wzVariable,  long qwValue)
        {
            // The reverse of the packing in GetVariableVersion.
            m_engine.VersionVariables[wzVariable]= Engine.LongToVersion( qwValue);
        }

        /// <summary>
        /// close splash screen
        /// </summary>
        /// <remarks>
        /// Bootstrapper requests that the splash screen is closed when executing.
        /// It should be called by UI prior to attempting any elevation.
        /// </remarks>
        public void CloseSplashScreen()
        {
           m_engine.CloseSplashScreen();
        }

        /// <summary>
        /// Detection of packages
        /// </summary>
        public void Detect(IntPtr hwndParent)
        {
            m_engine.Detect(hwndParent);
        }

        /// <summary>
        /// Generate the packages execution plan
        /// </summary>
        public void Plan(  LaunchAction action)
        {
            m_engine.Plan(action);
        }

        /// <summary>
        /// elevate 
        /// </summary>
        /// <returns>return code of elevated process</returns>
        public int Elevate(IntPtr hwndParent)
        {
            try
            {
                // A false return from the engine is reported as E_CANCELLED, not as success.
                if (!m_engine.Elevate(hwndParent))
                {
                    return E_CANCELLED;
                }
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }

            return 0;
        }

        /// <summary>
        /// Execute 
        /// </summary>
        public void Apply(IntPtr hwndParent)
        {
            m_engine.Apply(hwndParent);
        }

        /// <summary>
        /// Quit unified setup
        /// </summary>
        public void Quit(  Int32 dwExitCode)
        {
            m_engine.Quit(dwExitCode);
        }

        /// <summary>
        /// Launch elevated executable
        /// </summary>
        public void LaunchApprovedExe(  IntPtr hwndParent,  String wzApprovedExeForElevationId,  String wzArguments,  Int32 dwWaitForInputIdleTimeout)
        {
            m_engine.LaunchApprovedExe(hwndParent,wzApprovedExeForElevationId,wzArguments,dwWaitForInputIdleTimeout);
        }



        /// <summary>
        /// Fills a native UTF-16 buffer or reports the size it needs. pcchValue is in characters,
        /// including the terminator.
        /// </summary>
        private void ConvertStringToNativeIntPtr(string dotNETString, ref IntPtr nativeStringBuffer, ref int pcchValue)
        {

            // For example, "abc" needs 4 characters, which is 8 bytes.
            int length = dotNETString.Length + 1; // +1 for ending null

            // A zero pointer is a size query. Only pcchValue is set, and the caller returns 0.
            if (nativeStringBuffer == IntPtr.Zero)
            {
                pcchValue = length;
                return;
            }

            if (pcchValue < length)
            {
                pcchValue = length;
                // Throws so that the caller's catch returns E_INSUFFICIENT_BUFFER, with pcchValue
                // already set to the needed size.
                Marshal.ThrowExceptionForHR(E_INSUFFICIENT_BUFFER);
            }

            // UTF-16 with 2 bytes per character. Exactly length × 2 bytes are written, which fits
            // because of the check above.
            byte[] buffer = Encoding.Unicode.GetBytes(dotNETString + "\0"); // append ending null
            Marshal.Copy(buffer, 0, nativeStringBuffer, buffer.Length);
        }

        /// <summary>
        /// The builder is null when native code passes no buffer, which makes this a size query.
        /// </summary>
        private void ConvertStringToNativeStringBuilder(string dotNetString, ref StringBuilder stringBuilder, ref int pcchValue)
        {
            int length = dotNetString.Length+1; // +1 for ending null

            if (stringBuilder == null)
            {
                pcchValue = length;
                return;
            }
            if (length > pcchValue)
            {
                pcchValue = length;
                Marshal.ThrowExceptionForHR(E_INSUFFICIENT_BUFFER);
            }

            // The [Out] marshaling copies the builder's contents back into the native buffer after
            // the call returns.
            stringBuilder.Clear();
            stringBuilder.Append(dotNetString);
        }


    }
}
