/*
 * Adapts the WiX managed bootstrapper engine's events to an IBootstrapperApplication object that a
 * subclass supplies. Run asks the subclass for that object through Initialize and calls its
 * OnStartup. After that, each engine event override forwards its arguments to the matching method
 * on the stored object and writes any returned Result back into the event args. Every forward is
 * wrapped so that exceptions go to the subclass's HandleException instead of back to the engine.
 * OnShutdown closes a named splash-screen event, forwards shutdown, and then releases the COM
 * object through Uninitialize, so the object must not be used after that.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ManagedSetupSupport
{
    public abstract class ManagedSetupAppBase : BootstrapperApplication
    {
        /// <summary>
        /// The setup application that every handler forwards to. It is set once by Initialize in
        /// Run, read by all event overrides, and released and cleared by Uninitialize.
        /// </summary>
        IBootstrapperApplication m_setupApp;

        /// <summary>
        /// Subclasses create the setup application here and hand it back through the out parameter.
        /// Run calls this once, before OnStartup, and stores the value in m_setupApp.
        /// </summary>
        protected abstract void Initialize(out IBootstrapperApplication setupApp);

        /// <summary>
        /// Receives every exception caught by a handler, together with the event that raised it.
        /// When ignoreResult is false, the handler writes the value left in result back into the
        /// engine's args after this returns. When it is true, the caller passes Result.Ok and
        /// discards whatever is left.
        /// </summary>
        protected abstract void HandleException(Exception e, Event setupAppEvent, ref Result result, bool ignoreResult);

        /// <summary>
        /// Returns false, so the base class treats Run as synchronous rather than asynchronous.
        /// </summary>
        public override bool AsyncExecution
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Entry point called by the base class. The order matters: the setup application must
        /// exist before OnStartup is forwarded, and every later handler relies on m_setupApp being
        /// set here.
        /// </summary>
        protected override void Run()
        {
            try
            {
                // If Initialize throws, OnStartup is skipped and m_setupApp keeps whatever value
                // it had, normally null.
                Initialize(out m_setupApp);

                m_setupApp.OnStartup();
            }
            catch (Exception exception)
            {
                // Startup has no Result for the engine, so a throwaway Ok is passed and
                // HandleException is told to ignore it.
                Result result = Result.Ok;
                HandleException(exception, Event.EventStartup, ref result, true);
            }
        }

        /// <summary>
        /// Shutdown first signals the splash-screen event, then lets the setup application choose
        /// the shutdown Result, and only then releases the COM object.
        /// </summary>
        protected override void OnShutdown(ShutdownEventArgs args)
        {
            try
            {
                CloseSplashScreen();
                // The engine reads the returned Result from args after this override returns.
                args.Result = m_setupApp.OnShutdown();
                // This runs after OnShutdown so the COM object is still alive while it handles the
                // shutdown call. If any earlier step throws, the catch block runs instead and this
                // step is skipped.
                Uninitialize();
            }
            catch (Exception exception)
            {
                // Seeds HandleException with the current Result, which is the engine's own value
                // or whatever was already assigned. The handler then writes back the value left in
                // result. A local is needed because a property cannot be passed by ref.
                Result result = args.Result;
                HandleException(exception, Event.EventShutdown, ref result,false);
                args.Result = result;
            }
        }

        /// <summary>
        /// Forwards the system shutdown query on a separate MTA thread and blocks until it
        /// finishes. The answer or the failure then arrives on this thread as if the call had been
        /// made directly.
        /// </summary>
        protected override void OnSystemShutdown(SystemShutdownEventArgs args)
        {
            try
            {
                CloseSplashScreen();

                // Lets the worker thread pass an exception back. The lambda captures this
                // variable, so an assignment made on the worker is visible here after Join
                // returns.
                Exception systemShutdownException = null;

                Thread systemShutdownThread = new Thread((delegate()
                    {
                        try
                        {
                            // The engine's current Result is cast to int and passed in as the
                            // default answer. The returned value replaces it in args.
                            args.Result = m_setupApp.OnSystemShutdown(args.Reasons, (int)args.Result);
                        }
                        catch (Exception exception)
                        {
                            systemShutdownException = exception;
                        }
                    }));
                // The apartment state must be set before Start; setting it after the thread has
                // started throws.
                systemShutdownThread.SetApartmentState(ApartmentState.MTA);

                systemShutdownThread.Start();
                // Join blocks until the forwarded call has finished. This keeps the whole exchange
                // synchronous, so args.Result is final when this override returns.
                systemShutdownThread.Join();

                if (null != systemShutdownException)
                {
                    // Rethrowing on this thread sends the worker's failure into the catch block
                    // below. It then goes through HandleException just like a failure of a direct
                    // call.
                    throw systemShutdownException;
                }
            }
            catch (Exception exception)
            {
                // This catch handles both a worker failure rethrown above and a failure in
                // CloseSplashScreen or in the thread setup.
                Result result = args.Result;
                HandleException(exception, Event.EventSystemShutdown, ref result, false);
                args.Result = result;
            }
        }

        /// <summary>
        /// This handler shows the pattern that most handlers below follow. The setup application's
        /// return value becomes args.Result. If the call throws, the current args.Result is passed
        /// to HandleException and the value it leaves behind is written back.
        /// </summary>
        protected override void OnDetectBegin(DetectBeginEventArgs args)
        {
            try
            {
                args.Result = m_setupApp.OnDetectBegin(args.Installed, args.PackageCount);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectForwardCompatibleBundle(DetectForwardCompatibleBundleEventArgs args)
        {
            try
            {
                // The version is normalized and then packed into a long through the Engine helpers
                // before it is forwarded. The engine's current Result goes in as an int default,
                // which the setup application may keep or replace.
                args.Result = m_setupApp.OnDetectForwardCompatibleBundle(args.BundleId, args.RelationType, args.BundleTag, args.PerMachine, Engine.VersionToLong(Engine.NormalizeVersion(args.Version)), (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectForwardCompatibleBundle, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectUpdateBegin(DetectUpdateBeginEventArgs args)
        {
            try
            {
                // Along with the update location, the current Result is passed as an int default,
                // so the setup application can see what the engine would do on its own.
                args.Result = m_setupApp.OnDetectUpdateBegin(args.UpdateLocation, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectUpdateBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectUpdate(DetectUpdateEventArgs args)
        {
            try
            {
                // Forwards every field of the update feed entry, with the version packed into a
                // long the same way as in the other detect handlers. The engine's current Result
                // is the final argument.
                args.Result = m_setupApp.OnDetectUpdate(args.UpdateLocation, args.Size, Engine.VersionToLong(Engine.NormalizeVersion(args.Version)), args.Title, args.Summary, args.ContentType, args.Content, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                // The Event value reported here is EventDetectUpdateBegin.
                HandleException(exception, Event.EventDetectUpdateBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectUpdateComplete(DetectUpdateCompleteEventArgs args)
        {
            try
            {
                // Completion events have no Result to set. Only status and location are forwarded,
                // and args is left untouched.
                m_setupApp.OnDetectUpdateComplete(args.Status, args.UpdateLocation);
            }
            catch (Exception exception)
            {
                // The local Result only satisfies the ref parameter. With ignoreResult set to
                // true, whatever HandleException leaves in it is dropped. The same Ok and true
                // pairing appears in every notification-only handler below.
                Result result = Result.Ok;
                HandleException(exception, Event.EventDetectUpdateComplete, ref result, true);
            }
        }

        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            try
            {
                // The related bundle's version goes through the same normalize-and-pack step, and
                // the engine's planned Operation is passed through unchanged.
                args.Result = m_setupApp.OnDetectRelatedBundle(args.ProductCode, args.RelationType, args.BundleTag,args.PerMachine, Engine.VersionToLong(Engine.NormalizeVersion(args.Version)), args.Operation);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectRelatedBundle, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectPackageBegin(DetectPackageBeginEventArgs args)
        {
            try
            {
                args.Result = m_setupApp.OnDetectPackageBegin(args.PackageId);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectPackageBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectCompatiblePackage(DetectCompatiblePackageEventArgs args)
        {
            try
            {
                // Forwards both the package id and the id of the compatible package the engine
                // found.
                args.Result = m_setupApp.OnDetectCompatiblePackage(args.PackageId, args.CompatiblePackageId);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectCompatiblePackage, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
        {
            try
            {
                // The MSI product's version is packed into a long, as in the bundle detection
                // handlers, before it is forwarded with the engine's Operation.
                args.Result = m_setupApp.OnDetectRelatedMsiPackage(args.PackageId, args.ProductCode, args.PerMachine, Engine.VersionToLong(Engine.NormalizeVersion(args.Version)), args.Operation);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectRelatedMsiPackage, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectTargetMsiPackage(DetectTargetMsiPackageEventArgs args)
        {
            try
            {
                args.Result = m_setupApp.OnDetectTargetMsiPackage(args.PackageId, args.ProductCode, args.State);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectTargetMsiPackage, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
        {
            try
            {
                // Forwards the detected feature state. Only the Result comes back; the state in
                // args is not changed here.
                args.Result = m_setupApp.OnDetectMsiFeature(args.PackageId, args.FeatureId, args.State);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventDetectMsiFeature, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            try
            {
                // A notification only: the package's final detect status and state are passed on,
                // and args is left as it is.
                m_setupApp.OnDetectPackageComplete(args.PackageId, args.Status, args.State);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventDetectPackageComplete, ref result, true);
            }
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            try
            {
                m_setupApp.OnDetectComplete(args.Status);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventDetectComplete, ref result, true);
            }
        }

        protected override void OnPlanBegin(PlanBeginEventArgs args)
        {
            try
            {
                // PackageCount is the number of packages the engine is about to plan.
                args.Result = m_setupApp.OnPlanBegin(args.PackageCount);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventPlanBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
        {
            try
            {
                // A property cannot be passed by ref, so the engine's requested state is copied
                // into a local first. The setup application may change it.
                RequestState requestState = args.State;
                args.Result = m_setupApp.OnPlanRelatedBundle(args.BundleId, ref requestState);
                // Writing the local back is what lets the setup application's choice change the
                // engine's plan. Without it, any change would be lost.
                args.State = requestState;
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventPlanRelatedBundle, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            try
            {
                RequestState requestState = args.State;
                // Same copy, call and write-back as for related bundles. The new State is written
                // only if the call returns without throwing.
                args.Result = m_setupApp.OnPlanPackageBegin(args.PackageId, ref requestState);
                args.State = requestState;
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventPlanPackageBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnPlanCompatiblePackage(PlanCompatiblePackageEventArgs args)
        {
            try
            {
                RequestState requestState = args.State;
                // If this call throws, args.State keeps the engine's value, because the write-back
                // on the next line is skipped.
                args.Result = m_setupApp.OnPlanCompatiblePackage(args.PackageId, ref requestState);
                args.State = requestState;
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventPlanCompatiblePackage, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnPlanTargetMsiPackage(PlanTargetMsiPackageEventArgs args)
        {
            try
            {
                RequestState requestState = args.State;
                // The patch target's product code is forwarded with the package id, and the
                // requested state comes back through the ref local.
                args.Result = m_setupApp.OnPlanTargetMsiPackage(args.PackageId, args.ProductCode, ref requestState);
                args.State = requestState;
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventPlanTargetMsiPackage, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
        {
            try
            {
                // Uses the same pattern, but with a FeatureState local, so the setup application
                // can change the planned state of an MSI feature.
                FeatureState featureState = args.State;
                args.Result = m_setupApp.OnPlanMsiFeature(args.PackageId, args.FeatureId, ref featureState);
                args.State = featureState;

            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventPlanMsiFeature, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnPlanPackageComplete(PlanPackageCompleteEventArgs args)
        { 
            try
            {
                // Forwards the complete planning outcome for one package: status, final state,
                // requested state, and the execute and rollback actions. It is a notification with
                // no Result.
                m_setupApp.OnPlanPackageComplete(args.PackageId, args.Status, args.State, args.Requested, args.Execute, args.Rollback);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventPlanPackageComplete, ref result, true);
            }
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            try
            {
                m_setupApp.OnPlanComplete(args.Status);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventPlanComplete, ref result, true);
            }
        }

        protected override void OnApplyBegin(ApplyBeginEventArgs args)
        {
            try
            {
                // No arguments are forwarded. The setup application's answer alone decides the
                // Result for the start of apply.
                args.Result = m_setupApp.OnApplyBegin();
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventApplyBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnApplyPhaseCount(ApplyPhaseCountArgs args)
        {
            try
            {
                // PhaseCount is forwarded as a notification, and nothing is written back to args.
                m_setupApp.OnApplyPhaseCount(args.PhaseCount);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventApplyPhaseCount, ref result, true);
            }
        }
        
        protected override void OnElevate(ElevateEventArgs args)
        {
            try
            {
                // The returned Result answers the engine's elevation event.
                args.Result = m_setupApp.OnElevate();
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventElevate, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnRegisterBegin(RegisterBeginEventArgs args)
        {
            try
            {
                args.Result = m_setupApp.OnRegisterBegin();
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventRegisterBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnRegisterComplete(RegisterCompleteEventArgs args)
        {
            try
            {
                // A notification only. Registration status is forwarded and args is not modified.
                m_setupApp.OnRegisterComplete(args.Status);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventRegisterComplete, ref result, true);
            }
        }
        
        protected override void OnUnregisterBegin(UnregisterBeginEventArgs args)
        {
            try
            {
                // Although this event's args are passed in, nothing is read from them and no
                // Result is written back. The setup application only gets the notification.
                m_setupApp.OnUnregisterBegin();
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventUnregisterBegin, ref result, true);
            }
        }

        protected override void OnUnregisterComplete(UnregisterCompleteEventArgs args)
        {
            try
            {
                m_setupApp.OnUnregisterComplete(args.Status);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventUnregisterComplete, ref result, true);
            }
        }

        protected override void OnCacheBegin(CacheBeginEventArgs args)
        {
            try
            {
                // The Result returned for the start of caching becomes args.Result.
                args.Result = m_setupApp.OnCacheBegin();
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCacheBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCachePackageBegin(CachePackageBeginEventArgs args)
        {
            try
            {
                // CachePayloads is cast to int before it is passed, together with the package's
                // cache size.
                args.Result = m_setupApp.OnCachePackageBegin(args.PackageId, (int)args.CachePayloads, args.PackageCacheSize);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCachePackageBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCacheAcquireBegin(CacheAcquireBeginEventArgs args)
        {
            try
            {
                // Forwards which package or container and payload are being acquired, the engine's
                // chosen operation, and the source path.
                args.Result = m_setupApp.OnCacheAcquireBegin(args.PackageOrContainerId, args.PayloadId, args.Operation, args.Source);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCacheAcquireBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
        {
            try
            {
                // Progress events can fire often. An exception on any one of them goes through
                // HandleException without stopping later events.
                args.Result = m_setupApp.OnCacheAcquireProgress(args.PackageOrContainerId, args.PayloadId, args.Progress, args.Total, args.OverallPercentage);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCacheAcquireProgress, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            try
            {
                // Both the local and the download source are forwarded. The returned Result tells
                // the engine how to go on with resolving the source.
                args.Result = m_setupApp.OnResolveSource(args.PackageOrContainerId, args.PayloadId, args.LocalSource, args.DownloadSource);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventResolveSource, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCacheAcquireComplete(CacheAcquireCompleteEventArgs args)
        {
            try
            {
                // The acquire status and the engine's current Result, cast to int, are both
                // forwarded. The setup application's answer replaces args.Result.
                args.Result = m_setupApp.OnCacheAcquireComplete(args.PackageOrContainerId, args.PayloadId, args.Status, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCacheAcquireComplete, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCacheVerifyBegin(CacheVerifyBeginEventArgs args)
        {
            try
            {
                // Only the ids of the payload being verified are forwarded.
                args.Result = m_setupApp.OnCacheVerifyBegin(args.PackageId, args.PayloadId);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCacheVerifyBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCacheVerifyComplete(CacheVerifyCompleteEventArgs args)
        {
            try
            {
                // Like acquire complete: status plus the engine's current Result as an int
                // default, and the returned value replaces it.
                args.Result = m_setupApp.OnCacheVerifyComplete(args.PackageId, args.PayloadId, args.Status, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCacheVerifyComplete, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCachePackageComplete(CachePackageCompleteEventArgs args)
        {
            try
            {
                // The package-level cache outcome also goes back as a Result, unlike CacheComplete
                // below, which is a notification only.
                args.Result = m_setupApp.OnCachePackageComplete(args.PackageId, args.Status, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventCachePackageComplete, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnCacheComplete(CacheCompleteEventArgs args)
        {
            try
            {
                // A notification with only the overall cache status. args is not modified.
                m_setupApp.OnCacheComplete(args.Status);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventCacheComplete, ref result, true);
            }
        }

        protected override void OnExecuteBegin(ExecuteBeginEventArgs args)
        {
            try
            {
                // PackageCount is the number of packages the engine will execute.
                args.Result = m_setupApp.OnExecuteBegin(args.PackageCount);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventExecuteBegin, ref result, false);
                args.Result = result;
            }
        }
        
        protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            try
            {
                // ShouldExecute is the engine's own decision for this package. It is forwarded so
                // the setup application can take it into account when it returns its Result.
                args.Result = m_setupApp.OnExecutePackageBegin(args.PackageId, args.ShouldExecute);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventExecutePackageBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnExecutePatchTarget(ExecutePatchTargetEventArgs args)
        {
            try
            {
                // Forwards the package id with the product code of the patch target being
                // executed.
                args.Result = m_setupApp.OnExecutePatchTarget(args.PackageId, args.TargetProductCode);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventExecutePatchTarget, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
        {
            try
            {
                // The interface takes a count and a plain array instead of an IList, so the
                // message data is copied into an array of the same size.
                IList<string> dataList = args.Data;
                string[] dataArray = new string[dataList.Count];
                dataList.CopyTo(dataArray, 0);
                
                // The array length is passed as the count. For example, three data strings give a
                // three-element array and a count of 3, and an empty list gives a zero-length
                // array and a count of 0.
                args.Result = m_setupApp.OnExecuteMsiMessage(args.PackageId, args.MessageType, args.DisplayParameters, args.Message, dataArray.Length,dataArray, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventExecuteMsiMessage, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args)
        {
            try
            {
                // The list of files in use is copied into an array for the same reason as the MSI
                // message data.
                IList<string> dataList = args.Files;
                string[] files = new string[dataList.Count];
                dataList.CopyTo(files, 0);

                // The count and the array always agree because the count is taken from the array
                // itself.
                args.Result = m_setupApp.OnExecuteFilesInUse(args.PackageId, files.Length, files);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventExecuteFilesInUse, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
        {
            try
            {
                // Forwards the package's exit status and restart need, along with the engine's
                // current Result as an int default.
                args.Result = m_setupApp.OnExecutePackageComplete(args.PackageId, args.Status, args.Restart, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventExecutePackageComplete, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnExecuteComplete(ExecuteCompleteEventArgs args)
        {
            try
            {
                // A notification only. The execute phase's overall status is forwarded and nothing
                // is written back.
                m_setupApp.OnExecuteComplete(args.Status);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventExecuteComplete, ref result, true);
            }
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            try
            {
                // Unlike the other completion events, apply complete returns a Result, so the
                // setup application's answer replaces args.Result.
                args.Result = m_setupApp.OnApplyComplete(args.Status, args.Restart);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventApplyComplete, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
            try
            {
                // Forwards per-package and overall percentages. The returned Result is written to
                // args just as for the other progress events.
                args.Result = m_setupApp.OnExecuteProgress(args.PackageId, args.ProgressPercentage, args.OverallPercentage);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventExecuteProgress, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnLaunchApprovedExeBegin(LaunchApprovedExeBeginArgs args)
        {
            try
            {
                // The returned Result answers the engine's event for starting an approved
                // executable. No arguments are forwarded.
                args.Result = m_setupApp.OnLaunchApprovedExeBegin();
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventLaunchApprovedExeBegin, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnLaunchApprovedExeComplete(LaunchApprovedExeCompleteArgs args)
        {
            try
            {
                // Forwards the launch status and the process id as a notification, with no Result.
                m_setupApp.OnLaunchApprovedExeComplete(args.Status, args.ProcessId);
            }
            catch (Exception exception)
            {
                Result result = Result.Ok;
                HandleException(exception, Event.EventLaunchApprovedExeComplete, ref result, true);
            }
        }

        protected override void OnError(ErrorEventArgs args)
        {
            try
            {
                // Error data is copied into an array of the same size so it can be passed with an
                // explicit count, as in OnExecuteMsiMessage.
                IList<string> dataList = args.Data;
                string[] dataArray = new string[dataList.Count];
                dataList.CopyTo(dataArray, 0);

                // Passes the error type, package, code, message, UI hint and data, plus the
                // engine's current Result as an int default. The setup application's answer
                // decides how the engine handles the error.
                args.Result = m_setupApp.OnError(args.ErrorType, args.PackageId, args.ErrorCode, args.ErrorMessage, args.UIHint, dataArray.Length, dataArray, (int)args.Result);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventError, ref result, false);
                args.Result = result;
            }
        }

        protected override void OnProgress(ProgressEventArgs args)
        {
            try
            {
                // Forwards the overall progress percentages and writes the returned Result into
                // args.
                args.Result = m_setupApp.OnProgress(args.ProgressPercentage, args.OverallPercentage);
            }
            catch (Exception exception)
            {
                Result result = args.Result;
                HandleException(exception, Event.EventProgress, ref result, false);
                args.Result = result;
            }
        }

        /// <summary>
        /// Signals a named, system-wide manual-reset event so that anything waiting on that name is
        /// released. Both shutdown handlers call it before they forward to the setup application.
        /// </summary>
        protected void CloseSplashScreen()
        {
            // If no event with this name exists yet, it is created already signaled. If one
            // exists, the initial state argument is ignored and the existing event is opened.
            EventWaitHandle waitHandle = new EventWaitHandle(true, EventResetMode.ManualReset, "SetupSplashScreenCloseEvent");
            // Setting it covers the case where the existing event was found unsignaled. For a
            // newly created event it is a no-op, since that event is already signaled.
            waitHandle.Set();
        }

        /// <summary>
        /// Called by OnShutdown after the setup application has handled shutdown. Subclasses that
        /// override it and still want the COM object released need to call this base version.
        /// </summary>
        protected virtual void Uninitialize()
        {
            // release the managed setup application
            if (null != m_setupApp)
            {
                // FinalReleaseComObject drops the runtime callable wrapper's reference count to
                // zero instead of releasing a single reference, so the wrapper cannot be used
                // again after this.
                Marshal.FinalReleaseComObject(m_setupApp);
                // Clearing the field makes a second call do nothing, because of the null check
                // above. Any handler that runs after this sees a null m_setupApp.
                m_setupApp = null;
            }
        }
    }
}
