using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ManagedSetupSupport;
using StandardSetupTypeLib;
using System.Globalization;
using System.Threading;
using ManagedSetupUI;

[assembly: BootstrapperApplication(typeof(InspectSetupApp.SetupApp))]

namespace InspectSetupApp
{
    /// <summary>
    /// Entry class named by the BootstrapperApplication attribute above. Initialize builds a native
    /// setup app, and ManagedSetupAppBase forwards every engine event to it.
    /// </summary>
    public class SetupApp : ManagedSetupAppBase
    {
        /// <summary>
        /// Engine string variable that holds the three-letter Windows language code for the UI.
        /// </summary>
        const string m_languageCodeBurnVarName = "LanguageCode";
        /// <summary>
        /// Used when that variable is null or empty.
        /// </summary>
        const string m_defaultLanguageTLA ="ENU";//en-US

        /// <summary>
        /// Order matters here. Logging is created before the language check so the check can log.
        /// The culture is set before SetupUI starts its window thread, so that thread picks up the
        /// new default culture.
        /// </summary>
        protected override void Initialize(out IBootstrapperApplication setupApp)
        {
            EngineWrapper engineWrapper = new EngineWrapper(Engine);
            Command command = Command;

            IStandardLogging standardLogging;
            // A failing HRESULT throws here, and Run then handles it as a startup failure.
            Marshal.ThrowExceptionForHR(UnmanagedInspectSetupAppImpl.CreateLoggingImpl(engineWrapper, out standardLogging));

            string threeLetterLanguageCode = Engine.StringVariables[m_languageCodeBurnVarName];

            // Null and empty both fall back to the default. The error is only logged when a
            // logging object was created.
            if (null == threeLetterLanguageCode || threeLetterLanguageCode.Length == 0)
            {
                if (null != standardLogging)
                {
                    standardLogging.LogError("No Three letter burn variable language code was specified");
                }
                threeLetterLanguageCode = m_defaultLanguageTLA;
            }

            List<CultureInfo> cultures = new List<CultureInfo>(CultureInfo.GetCultures(CultureTypes.SpecificCultures));
            // The match ignores case, so "enu" and "ENU" find the same culture. A code that
            // matches no specific culture leaves the current culture as it is.
            CultureInfo culture = cultures.Find(candidate => string.Compare(candidate.ThreeLetterWindowsLanguageName, threeLetterLanguageCode, true) == 0);

            if (null != culture && string.Compare(culture.ThreeLetterWindowsLanguageName, threeLetterLanguageCode, true) == 0)
            {
                //Set the default culture for threads
                CultureInfo.DefaultThreadCurrentCulture = culture;
                // The DefaultThread settings apply to threads created later, including the window
                // thread. The current thread has to be set separately below.
                CultureInfo.DefaultThreadCurrentUICulture = culture;

                //Set the culture for the current thread
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }

            UIMTAInterfaceQueue managedSetupProgressQueue = new UIMTAInterfaceQueue();

            // The queue gets the logger before the window exists, so a failed window update can
            // always be logged.
            managedSetupProgressQueue.Initialize(standardLogging);

            SetupUI setupUI = new SetupUI();
            // When this returns, the window is loaded and attached to the queue.
            setupUI.Initialize("JAWS Inspect", "Northwind Access", managedSetupProgressQueue, false, "", false);

            IBootstrapperApplication unmanagedSetupApp;
            // The native app receives the same logger and window, so everything it logs or shows
            // goes through them.
            Marshal.ThrowExceptionForHR(UnmanagedInspectSetupAppImpl.CreateSetupAppImpl(engineWrapper, ref command, standardLogging, setupUI, out unmanagedSetupApp));
                        
            //Handle unhandled exceptions in the managed code in order to log them before they propogate to the caller.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // The handler is added only after everything above has succeeded. An exception earlier
            // in Initialize reaches Run's handler instead.
            setupApp = unmanagedSetupApp;
        }

        private void CurrentDomain_UnhandledException( object sender, UnhandledExceptionEventArgs e )
        {
            string message = String.Format("Unhandled Exception: {0}", e.ExceptionObject.ToString() );
            Engine.Log( LogLevel.Error, message );
        }


        /// <summary>
        /// Every ManagedSetupAppBase handler calls this. It rethrows on startup, keeps the engine's
        /// result on system shutdown, and sets the result to Error for every other event.
        /// </summary>
        protected override void HandleException(System.Exception e, Event setupAppEvent, ref Result result, bool ignoreResult)
        {
            string message = string.Format("Exception: {0}. Event: {1}. Result: {2}", e.ToString(), setupAppEvent.ToString(), result.ToString());
            Engine.Log(LogLevel.Error, message);

            //If we fail to run the setup app we should fail and not continue.
            if (Event.EventStartup == setupAppEvent)
            {
                //Since we don't know the state of execution ignore the result that was passed in.
                //Instead throw the original exception.
                throw e;
            }

            //If shutting the system down notify BURN using the recommended approach. That is do not change the result.
            //We don't want to abort the BURN install if the exception occurred on shutdown.
            if (Event.EventSystemShutdown == setupAppEvent)
            {
                Engine.Log(LogLevel.Error, "Using the recommended system shutdown result and ignoring exception");
                return;
            }
            else
            {
                Engine.Log(LogLevel.Error, "Setting result to error and ignoring exception");
                result = Result.Error;
            }
        }
    }
}
