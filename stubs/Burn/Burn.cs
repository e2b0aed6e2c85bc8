// Stand-in for Burn, the WiX 3 engine and its managed host: not the real engine. It installs nothing.
// Like Burn's managed host it loads the bootstrapper application from a folder, in an AppDomain with that
// folder's BootstrapperCore.config, through BootstrapperApplicationFactory. Its engine keeps variables and
// package states in memory, runs the detect, plan and apply that the application asks for in Burn's event
// order on its own thread until Quit, and prints each event with the answer it got back.
//
// Burn.exe <folder> [-uninstall|-repair|-modify|-layout|-help] [-quiet|-passive] [-norestart|-forcerestart]
//          [Name=Value ...] [PackageId ...]
// Exit code: the one the application passed to Quit.
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Burn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Burn.exe <folder> [-uninstall|-repair|-modify|-layout|-help] [-quiet|-passive] [-norestart|-forcerestart] [Name=Value ...] [PackageId ...]");
                Environment.Exit(1);
            }
            // Exit at once: the setup window's thread is not waited for
            Environment.Exit(new BurnEngine(Console.Out).Run(args));
        }
    }

    public class BurnEngine : MarshalByRefObject, IBootstrapperEngine
    {
        const int E_NOTFOUND = unchecked((int)0x80070490);
        const int E_MOREDATA = unchecked((int)0x800700EA);
        const int E_INVALIDARG = unchecked((int)0x80070057);
        const int E_INVALIDSTATE = unchecked((int)0x8007139F);
        const int E_USEREXIT = unchecked((int)0x80070642);
        const int E_INSTALLFAILURE = unchecked((int)0x80070643);

        readonly TextWriter m_out;
        readonly Dictionary<string, string> m_variables = new Dictionary<string, string>();
        readonly List<string> m_packageIds = new List<string>();
        readonly Dictionary<string, PackageState> m_packageStates = new Dictionary<string, PackageState>();
        readonly Dictionary<string, ActionState> m_plannedActions = new Dictionary<string, ActionState>();
        BlockingCollection<Action> m_requests;
        IBootstrapperApplication m_application;
        int m_status;
        int m_exitCode;

        public BurnEngine(TextWriter output)
        {
            m_out = output;
        }

        /// <summary>
        /// The AppDomain of the loaded bootstrapper application
        /// </summary>
        public AppDomain Domain { get; private set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Loads the bootstrapper application of the folder (args[0]) with the command of the other arguments
        /// </summary>
        public IBootstrapperApplication Load(params string[] args)
        {
            LaunchAction action = LaunchAction.Install;
            Display display = Display.Full;
            Restart restart = Restart.Prompt;
            // Real Burn takes its packages from the bundle and detects their states on the
            // machine; here each bare argument adds one package, starting Absent, and each
            // Name=Value argument sets a variable.
            foreach (string arg in args.Skip(1))
            {
                switch (Regex.Replace(arg.ToLowerInvariant(), "^/", "-"))
                {
                    case "-uninstall": action = LaunchAction.Uninstall; break;
                    case "-repair": action = LaunchAction.Repair; break;
                    case "-modify": action = LaunchAction.Modify; break;
                    case "-layout": action = LaunchAction.Layout; break;
                    case "-help": case "-?": action = LaunchAction.Help; break;
                    case "-quiet": case "-q": case "-silent": case "-s": display = Display.None; break;
                    case "-passive": display = Display.Passive; break;
                    case "-norestart": restart = Restart.Never; break;
                    case "-forcerestart": restart = Restart.Always; break;
                    case "-promptrestart": restart = Restart.Prompt; break;
                    default:
                        int equals = arg.IndexOf('=');
                        if (equals > 0)
                        {
                            m_variables[arg.Substring(0, equals)] = arg.Substring(equals + 1);
                        }
                        else if (!m_packageStates.ContainsKey(arg))
                        {
                            m_packageIds.Add(arg);
                            m_packageStates[arg] = PackageState.Absent;
                        }
                        break;
                }
            }

            // Only action, display and restart are set on the command, so its other fields keep
            // their defaults, whereas real Burn also fills them in, for example with the command
            // line it passes on to the application.
            object command = new Command();
            SetField(command, "action", action);
            SetField(command, "display", display);
            SetField(command, "restart", restart);
            Command commandValue = (Command)command;

            string folder = Path.GetFullPath(args[0]);
            Domain = AppDomain.CreateDomain("BootstrapperApplication", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config") });
            Type factoryType = typeof(BootstrapperApplicationFactory);
            BootstrapperApplicationFactory factory = (BootstrapperApplicationFactory)Domain.CreateInstanceAndUnwrap(factoryType.Assembly.FullName, factoryType.FullName);
            m_requests = new BlockingCollection<Action>();
            m_application = factory.Create(this, ref commandValue);
            return m_application;
        }

        /// <summary>
        /// A whole run: load, OnStartup, the requests until Quit, OnShutdown
        /// </summary>
        public int Run(params string[] args)
        {
            try
            {
                Load(args).OnStartup();
            }
            catch (Exception exception)
            {
                Print("OnStartup failed: {0}", exception.Message);
                return Marshal.GetHRForException(exception);
            }

            Thread engineThread = new Thread(delegate()
                {
                    foreach (Action request in m_requests.GetConsumingEnumerable())
                    {
                        request();
                    }
                });
            engineThread.Start();
            engineThread.Join();

            Ask("OnShutdown", m_application.OnShutdown());
            return m_exitCode;
        }

        static void SetField(object command, string name, object value)
        {
            typeof(Command).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, value);
        }

        void Print(string format, params object[] args)
        {
            lock (m_out)
            {
                m_out.WriteLine(format, args);
            }
        }

        Result Ask(string description, Result answer)
        {
            Print("{0} -> {1}", description, answer);
            return answer;
        }

        // Burn's reading of an answer: Cancel or Abort stops with a user exit, Error with a failure
        bool Go(Result answer)
        {
            if (Result.Cancel == answer || Result.Abort == answer)
            {
                m_status = E_USEREXIT;
            }
            else if (Result.Error == answer)
            {
                m_status = E_INSTALLFAILURE;
            }
            return m_status >= 0;
        }

        void RunDetect()
        {
            m_status = 0;
            // Real Burn sets the first argument by looking for an installed copy of the bundle;
            // here it is true only when a package became Present in an earlier apply of this same
            // run.
            if (Go(Ask("OnDetectBegin", m_application.OnDetectBegin(m_packageStates.ContainsValue(PackageState.Present), m_packageIds.Count))))
            {
                foreach (string id in m_packageIds)
                {
                    if (!Go(Ask(string.Format("OnDetectPackageBegin({0})", id), m_application.OnDetectPackageBegin(id))))
                    {
                        break;
                    }
                    Print("OnDetectPackageComplete({0}, {1})", id, m_packageStates[id]);
                    m_application.OnDetectPackageComplete(id, 0, m_packageStates[id]);
                }
            }
            Print("OnDetectComplete(0x{0:X8})", m_status);
            m_application.OnDetectComplete(m_status);
        }

        void RunPlan(LaunchAction action)
        {
            m_status = 0;
            m_plannedActions.Clear();
            if (Go(Ask("OnPlanBegin", m_application.OnPlanBegin(m_packageIds.Count))))
            {
                foreach (string id in m_packageIds)
                {
                    PackageState state = m_packageStates[id];
                    RequestState requested = LaunchAction.Uninstall == action ? RequestState.Absent : LaunchAction.Repair == action ? RequestState.Repair : LaunchAction.Layout == action ? RequestState.Cache : RequestState.Present;
                    if (!Go(Ask(string.Format("OnPlanPackageBegin({0})", id), m_application.OnPlanPackageBegin(id, ref requested))))
                    {
                        break;
                    }
                    ActionState execute = RequestState.Repair == requested ? (PackageState.Present == state ? ActionState.Repair : ActionState.Install)
                        : RequestState.Present == requested && PackageState.Present != state ? ActionState.Install
                        : (RequestState.Absent == requested || RequestState.ForceAbsent == requested) && PackageState.Present == state ? ActionState.Uninstall
                        : ActionState.None;
                    ActionState rollback = ActionState.Install == execute ? ActionState.Uninstall : ActionState.Uninstall == execute ? ActionState.Install : ActionState.None;
                    m_plannedActions[id] = execute;
                    Print("OnPlanPackageComplete({0}, {1}, requested {2}, execute {3})", id, state, requested, execute);
                    m_application.OnPlanPackageComplete(id, 0, state, requested, execute, rollback);
                }
            }
            Print("OnPlanComplete(0x{0:X8})", m_status);
            m_application.OnPlanComplete(m_status);
        }

        void RunApply()
        {
            m_status = 0;
            string[] executing = m_packageIds.Where(id => m_plannedActions.ContainsKey(id) && ActionState.None != m_plannedActions[id]).ToArray();
            if (Go(Ask("OnApplyBegin", m_application.OnApplyBegin())))
            {
                Print("OnApplyPhaseCount(2)");
                m_application.OnApplyPhaseCount(2);
                if (Go(Ask("OnRegisterBegin", m_application.OnRegisterBegin())))
                {
                    Print("OnRegisterComplete");
                    m_application.OnRegisterComplete(0);
                    RunCache(executing.Where(id => ActionState.Uninstall != m_plannedActions[id]).ToArray());
                    if (m_status >= 0)
                    {
                        RunExecute(executing);
                    }
                    Print("OnUnregisterBegin");
                    m_application.OnUnregisterBegin();
                    Print("OnUnregisterComplete");
                    m_application.OnUnregisterComplete(0);
                }
            }
            // The answer is always ApplyRestart.None, so a restart is never reported, unlike real
            // Burn, which reports the restart that its packages ask for.
            Ask(string.Format("OnApplyComplete(0x{0:X8})", m_status), m_application.OnApplyComplete(m_status, ApplyRestart.None));
        }

        void RunCache(string[] packageIds)
        {
            if (Go(Ask("OnCacheBegin", m_application.OnCacheBegin())))
            {
                for (int i = 0; i < packageIds.Length && Go(Ask(string.Format("OnCachePackageBegin({0})", packageIds[i]), m_application.OnCachePackageBegin(packageIds[i], 1, 0))); ++i)
                {
                    Go(Ask(string.Format("OnCacheAcquireProgress({0})", packageIds[i]), m_application.OnCacheAcquireProgress(packageIds[i], packageIds[i], 1, 1, (i + 1) * 100 / packageIds.Length)));
                    Go(Ask(string.Format("OnCachePackageComplete({0})", packageIds[i]), m_application.OnCachePackageComplete(packageIds[i], 0, (int)Result.None)));
                }
            }
            Print("OnCacheComplete(0x{0:X8})", m_status);
            m_application.OnCacheComplete(m_status);
        }

        void RunExecute(string[] packageIds)
        {
            if (Go(Ask("OnExecuteBegin", m_application.OnExecuteBegin(packageIds.Length))))
            {
                for (int i = 0; i < packageIds.Length && Go(Ask(string.Format("OnExecutePackageBegin({0})", packageIds[i]), m_application.OnExecutePackageBegin(packageIds[i], true))); ++i)
                {
                    int overall = (i + 1) * 100 / packageIds.Length;
                    if (Go(Ask(string.Format("OnExecuteProgress({0}, {1}%)", packageIds[i], overall), m_application.OnExecuteProgress(packageIds[i], 100, overall)))
                        && Go(Ask(string.Format("OnProgress({0}%)", overall), m_application.OnProgress(100, overall))))
                    {
                        // A package's state changes only in this dictionary, and only when both
                        // progress answers let the run go on; real Burn runs the package's
                        // installer at this step.
                        m_packageStates[packageIds[i]] = ActionState.Uninstall == m_plannedActions[packageIds[i]] ? PackageState.Absent : PackageState.Present;
                    }
                    Go(Ask(string.Format("OnExecutePackageComplete({0}, {1})", packageIds[i], m_packageStates[packageIds[i]]), m_application.OnExecutePackageComplete(packageIds[i], m_status, ApplyRestart.None, (int)Result.None)));
                }
            }
            Print("OnExecuteComplete(0x{0:X8})", m_status);
            m_application.OnExecuteComplete(m_status);
        }

        // Burn's buffer protocol: without a buffer, or with one too small, the size needed (with the null) and E_MOREDATA
        static int CopyOut(string value, bool hasBuffer, ref int pcch, Action copy)
        {
            if (!hasBuffer || pcch <= value.Length)
            {
                pcch = value.Length + 1;
                return E_MOREDATA;
            }
            copy();
            return 0;
        }

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = m_packageIds.Count;
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            pllValue = 0;
            string value;
            return !m_variables.TryGetValue(wzVariable, out value) ? E_NOTFOUND : long.TryParse(value, out pllValue) ? 0 : E_INVALIDARG;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            if (!m_variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            return CopyOut(value, IntPtr.Zero != wzValue, ref pcchValue, () => Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1));
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            pqwValue = 0;
            string value;
            Version version;
            if (!m_variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            if (!Version.TryParse(value.TrimStart('v', 'V'), out version))
            {
                return E_INVALIDARG;
            }
            pqwValue = Engine.VersionToLong(Engine.NormalizeVersion(version));
            return 0;
        }

        /// <summary>
        /// Replaces [Name] by the variable's value (empty when unknown) and [\c] by the character c
        /// </summary>
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string value = Regex.Replace(wzIn, @"\[\\(.)\]|\[(\w+)\]", match => match.Groups[1].Success ? match.Groups[1].Value : m_variables.ContainsKey(match.Groups[2].Value) ? m_variables[match.Groups[2].Value] : "");
            return CopyOut(value, null != wzOut, ref pcchOut, () => wzOut.Clear().Append(value));
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string value = Regex.Replace(wzIn, @"[\[\]{}]", @"[\$0]");
            return CopyOut(value, null != wzOut, ref pcchOut, () => wzOut.Clear().Append(value));
        }

        /// <summary>
        /// A condition here is a variable's name: true when it is set and neither empty nor 0
        /// </summary>
        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            string value;
            pf = m_variables.TryGetValue(wzCondition.Trim(), out value) && "" != value && "0" != value;
        }

        public void Log(LogLevel level, string wzMessage)
        {
            Print("[{0}] {1}", level, wzMessage);
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            throw new COMException("Not running embedded", E_INVALIDSTATE);
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            throw new COMException("Not running embedded", E_INVALIDSTATE);
        }

        /// <summary>
        /// These three setters only print their arguments, whereas real Burn records the update or
        /// the new source and uses it when it caches packages.
        /// </summary>
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            Print("SetUpdate({0}, {1}, {2} bytes)", wzLocalSource, wzDownloadSource, qwValue);
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            Print("SetLocalSource({0}, {1}, {2})", wzPackageOrContainerId, wzPayloadId, wzPath);
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            Print("SetDownloadSource({0}, {1}, {2}, {3})", wzPackageOrContainerId, wzPayloadId, wzUrl, wzUser);
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            m_variables[wzVariable] = llValue.ToString();
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            m_variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            m_variables[wzVariable] = Engine.LongToVersion(qwValue).ToString();
        }

        public void CloseSplashScreen()
        {
            Print("CloseSplashScreen");
        }

        public void Detect(IntPtr hwndParent)
        {
            m_requests.Add(RunDetect);
        }

        public void Plan(LaunchAction action)
        {
            m_requests.Add(() => RunPlan(action));
        }

        /// <summary>
        /// Real Burn starts its elevated process here, which can show a UAC prompt; this stub
        /// always returns success and runs no second process.
        /// </summary>
        public int Elevate(IntPtr hwndParent)
        {
            Print("Elevate: this engine runs as it was started");
            return 0;
        }

        public void Apply(IntPtr hwndParent)
        {
            m_requests.Add(RunApply);
        }

        public void Quit(int dwExitCode)
        {
            Print("Quit({0})", dwExitCode);
            m_exitCode = dwExitCode;
            m_requests.CompleteAdding();
        }

        /// <summary>
        /// Real Burn looks the id up among the bundle's approved executables and starts the
        /// matching one; this stub raises the begin event and then always completes with
        /// E_NOTFOUND, whatever the id.
        /// </summary>
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            m_requests.Add(delegate
            {
                Ask(string.Format("OnLaunchApprovedExeBegin({0})", wzApprovedExeForElevationId), m_application.OnLaunchApprovedExeBegin());
                Print("OnLaunchApprovedExeComplete(0x{0:X8}): this bundle approves no executable", E_NOTFOUND);
                m_application.OnLaunchApprovedExeComplete(E_NOTFOUND, 0);
            });
        }
    }
}
