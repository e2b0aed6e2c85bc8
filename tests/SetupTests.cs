/*
 * Exercises the setup through a BurnEngine that writes its callback trace and the log into a
 * StringWriter. Most tests run or load the engine with arguments and then search that text for
 * expected events or errors. The others drive the setup window and its queue directly, or use
 * EngineWrapper's variable and format calls with their buffer-size rules.
 */
using Burn;
using ManagedSetupSupport;
using ManagedSetupUI;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using StandardSetupTypeLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // Runs the setup as the Burn stand-in loads it: from this folder, with its BootstrapperCore.config
    public class SetupTests
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// unchecked is needed because the high bit is set; as ints these values are negative, as
        /// failing HRESULTs are.
        /// </summary>
        const int E_NOTFOUND = unchecked((int)0x80070490);
        const int E_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);

        /// <summary>
        /// Gathers all output from every run in one test, so later assertions also see text from
        /// earlier runs.
        /// </summary>
        readonly StringWriter m_output = new StringWriter();
        readonly BurnEngine m_engine;

        public SetupTests()
        {
            // xUnit makes a new instance for each test, so every test starts with a fresh engine
            // and empty output.
            m_engine = new BurnEngine(m_output);
        }

        string[] Args(params string[] args)
        {
            // The folder always comes first, e.g. Args("PackageA") gives { Folder, "PackageA" }.
            return new[] { Folder }.Concat(args).ToArray();
        }

        [Fact]
        public void InstallThenUninstallRunDetectPlanApplyAndQuit()
        {
            Assert.Equal(0, m_engine.Run(Args("LanguageCode=ENU", "PackageA", "PackageB")));
            Assert.Contains("OnPlanPackageComplete(PackageB, Absent, requested Present, execute Install)", m_output.ToString());
            Assert.Contains("OnExecutePackageComplete(PackageB, Present) -> None", m_output.ToString());

            // The same engine keeps the installed state from the first run, so PackageA is Present
            // when the uninstall plans.
            Assert.Equal(0, m_engine.Run(Args("-uninstall", "LanguageCode=ENU")));
            Assert.Contains("OnPlanPackageComplete(PackageA, Present, requested Absent, execute Uninstall)", m_output.ToString());
            Assert.Contains("OnExecutePackageComplete(PackageA, Absent) -> None", m_output.ToString());
            // Covers the output of both runs.
            Assert.DoesNotContain("[Error]", m_output.ToString());
        }

        /// <summary>
        /// MarshalByRefObject makes the call run inside the engine's AppDomain and report that
        /// domain's culture, not the test domain's.
        /// </summary>
        public class CultureProbe : MarshalByRefObject
        {
            public string UICulture()
            {
                return CultureInfo.DefaultThreadCurrentUICulture.Name;
            }
        }

        string StartCulture(string languageCode)
        {
            // Only startup runs; no detect, plan or apply.
            m_engine.Load(Args("LanguageCode=" + languageCode)).OnStartup();
            return ((CultureProbe)m_engine.Domain.CreateInstanceAndUnwrap(typeof(CultureProbe).Assembly.FullName, typeof(CultureProbe).FullName)).UICulture();
        }

        [Fact]
        public void LanguageCodeSetsTheCulturesAndAnEmptyOneIsLoggedAndEnglish()
        {
            Assert.Equal("de-DE", StartCulture("DEU"));
            Assert.DoesNotContain("[Error]", m_output.ToString());

            // On the same engine, an empty code is logged and the culture falls back to en-US.
            Assert.Equal("en-US", StartCulture(""));
            Assert.Contains("[Error] No Three letter burn variable language code was specified", m_output.ToString());
        }

        [Fact]
        public void AnExceptionInAHandlerIsLoggedAndAnsweredErrorButSystemShutdownKeepsTheRecommendation()
        {
            // Before OnStartup the setup app does not exist
            IBootstrapperApplication application = m_engine.Load(Args("LanguageCode=ENU"));

            // The handler throws before startup, and the wrapper answers Error instead of passing
            // the exception to the engine.
            Assert.Equal(Result.Error, application.OnDetectBegin(false, 1));
            Assert.Contains("Event: EventDetectBegin", m_output.ToString());
            Assert.Contains("Setting result to error and ignoring exception", m_output.ToString());

            // On the same exception, the recommended Cancel passed in is returned unchanged.
            Assert.Equal(Result.Cancel, application.OnSystemShutdown(EndSessionReasons.Logoff, (int)Result.Cancel));
            Assert.Contains("Using the recommended system shutdown result and ignoring exception", m_output.ToString());
        }

        [Fact]
        public void AFailedStartFailsTheStartup()
        {
            // Without LanguageCode the engine answers E_NOTFOUND
            Assert.Equal(E_NOTFOUND, m_engine.Run(Args("PackageA")));
            Assert.Contains("Event: EventStartup", m_output.ToString());
            // A failed startup stops the run before detection begins.
            Assert.DoesNotContain("OnDetectBegin", m_output.ToString());
        }

        [Fact]
        public void SystemShutdownIsAnsweredByTheSetupApp()
        {
            IBootstrapperApplication application = m_engine.Load(Args("LanguageCode=ENU"));
            application.OnStartup();

            // After startup the setup app answers, and here it returns the recommended No.
            Assert.Equal(Result.No, application.OnSystemShutdown(EndSessionReasons.Logoff, (int)Result.No));
            Assert.DoesNotContain("[Error]", m_output.ToString());
        }

        [Fact]
        public void ShutdownClosesTheSplashScreenAndReturnsTheAnswer()
        {
            // The named event exists before the run so the setup can signal it; manual reset keeps
            // it signaled for the check afterwards.
            using (EventWaitHandle splashScreenClose = new EventWaitHandle(false, EventResetMode.ManualReset, "SetupSplashScreenCloseEvent"))
            {
                Assert.Equal(0, m_engine.Run(Args("LanguageCode=ENU", "PackageA")));
                Assert.True(splashScreenClose.WaitOne(0));
                // Checks that quit, apply-complete and shutdown appear on consecutive lines in
                // this order.
                Assert.Contains("Quit(0)" + Environment.NewLine + "OnApplyComplete(0x00000000) -> None" + Environment.NewLine + "OnShutdown -> None", m_output.ToString());
            }
        }

        class Logging : IStandardLogging
        {
            public readonly List<string> Errors = new List<string>();

            public void LogError(string message)
            {
                Errors.Add(message);
            }
        }

        [Fact]
        public void TheWindowShowsProgressAndStatusThroughTheQueueAndAFailedUpdateIsLogged()
        {
            Logging logging = new Logging();
            UIMTAInterfaceQueue queue = new UIMTAInterfaceQueue();
            queue.Initialize(logging);
            SetupUI setupUI = new SetupUI();
            setupUI.Initialize("JAWS Inspect", "Northwind Access", queue, false, "", false);

            setupUI.SetOverallProgress(40);
            // 140 throws on the UI thread and is logged; the label keeps "40%" until the next
            // update.
            setupUI.SetOverallProgress(140);
            setupUI.SetComplete(unchecked((int)0x80070643));

            using (ManualResetEvent updated = new ManualResetEvent(false))
            {
                // Updates run in order, so when this delegate runs every earlier one has finished;
                // the wait is capped at five seconds.
                queue.Enqueue(() => updated.Set());
                Assert.True(updated.WaitOne(5000));
            }

            Form window = Application.OpenForms.Cast<Form>().Single();
            // Reads the title, then each control in collection order, taking the bar's Value
            // instead of its Text.
            string[] shown = new[] { window.Text }.Concat(window.Controls.Cast<Control>().Select(control => control is ProgressBar ? ((ProgressBar)control).Value.ToString() : control.Text)).ToArray();
            Assert.Equal(new[] { "JAWS Inspect", "Setup failed: 0x80070643", "40", "Northwind Access" }, shown);
            // The single error is the out-of-range 140.
            Assert.Single(logging.Errors);

            // The user closes the window while the engine still reports
            window.Invoke((MethodInvoker)window.Close);
            // After the close, BeginInvoke throws an InvalidOperationException, which Enqueue
            // catches and logs as the second error.
            setupUI.SetComplete(0);
            Assert.Equal(2, logging.Errors.Count);
        }

        [Fact]
        public void EngineWrapperHandsOutVariablesAndFormatsWithTheBufferSizeProtocol()
        {
            // Made as BootstrapperApplicationFactory makes it
            Engine engine = (Engine)Activator.CreateInstance(typeof(Engine), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { m_engine }, null);
            EngineWrapper engineWrapper = new EngineWrapper(engine);
            IntPtr buffer = Marshal.StringToHGlobalUni("Inspect");
            try
            {
                engineWrapper.SetVariableString("Product", buffer);
                int cch = 0;
                // A zero size with no buffer asks for the length: 8 is the 7 characters of
                // "Inspect" plus the terminator.
                Assert.Equal(0, engineWrapper.GetVariableString("Product", IntPtr.Zero, ref cch));
                Assert.Equal(8, cch);
                cch = 4;
                // A size of 4 is too small; the call fails and still reports the 8 needed.
                Assert.Equal(E_INSUFFICIENT_BUFFER, engineWrapper.GetVariableString("Product", buffer, ref cch));
                Assert.Equal(8, cch);
                // Clearing the first character makes the next check prove the call wrote the text.
                Marshal.WriteInt16(buffer, 0);
                Assert.Equal(0, engineWrapper.GetVariableString("Product", buffer, ref cch));
                Assert.Equal("Inspect", Marshal.PtrToStringUni(buffer));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            StringBuilder formatted = new StringBuilder();
            int cchOut = 5;
            // "Inspect 2026" is 12 characters, so 5 fails and 13 (with the terminator) comes back.
            Assert.Equal(E_INSUFFICIENT_BUFFER, engineWrapper.FormatString("[Product] 2026", formatted, ref cchOut));
            Assert.Equal(13, cchOut);
            Assert.Equal(0, engineWrapper.FormatString("[Product] 2026", formatted, ref cchOut));
            Assert.Equal("Inspect 2026", formatted.ToString());

            // The version round-trips through VersionToLong and LongToVersion.
            engineWrapper.SetVariableVersion("Version", Engine.VersionToLong(new Version(2, 1, 0, 7)));
            long version;
            Assert.Equal(0, engineWrapper.GetVariableVersion("Version", out version));
            Assert.Equal(new Version(2, 1, 0, 7), Engine.LongToVersion(version));
            int cchMissing = 0;
            // Even a size query reports the missing variable as E_NOTFOUND.
            Assert.Equal(E_NOTFOUND, engineWrapper.GetVariableString("Missing", IntPtr.Zero, ref cchMissing));
        }
    }
}
