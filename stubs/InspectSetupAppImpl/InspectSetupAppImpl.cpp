// Stand-in for InspectSetupAppImpl.dll, the native setup app of JAWS Inspect: not the real one.
// It lets the managed setup run here: a logging object that writes errors to the engine log, and a
// setup app that drives detect -> plan (the command's action) -> apply -> quit, feeds overall progress
// and completion to the setup window, logs errors, and answers every other event with its recommendation.
// Objects are vtables in the order of the managed interfaces; strings are UTF-16 (char16_t).
#include <atomic>
#include <cstdint>

typedef int32_t HRESULT;
typedef const char16_t* LPCWSTR;
const HRESULT S_OK = 0;
const int LOG_LEVEL_ERROR = 4;    // LogLevel.Error
const int RESULT_NONE = 0;        // Result.None

struct IUnknown
{
    virtual HRESULT QueryInterface(const void* riid, void** ppv) = 0;
    virtual uint32_t AddRef() = 0;
    virtual uint32_t Release() = 0;
};

// ManagedSetupSupport.IBootstrapperEngineCustom
struct IBootstrapperEngineCustom : IUnknown
{
    virtual HRESULT GetPackageCount(int32_t* pcPackages) = 0;
    virtual HRESULT GetVariableNumeric(LPCWSTR wzVariable, int64_t* pllValue) = 0;
    virtual HRESULT GetVariableString(LPCWSTR wzVariable, char16_t* wzValue, int32_t* pcchValue) = 0;
    virtual HRESULT GetVariableVersion(LPCWSTR wzVariable, int64_t* pqwValue) = 0;
    virtual HRESULT FormatString(LPCWSTR wzIn, char16_t* wzOut, int32_t* pcchOut) = 0;
    virtual HRESULT EscapeString(LPCWSTR wzIn, char16_t* wzOut, int32_t* pcchOut) = 0;
    virtual HRESULT EvaluateCondition(LPCWSTR wzCondition, int32_t* pf) = 0;
    virtual HRESULT Log(int32_t level, LPCWSTR wzMessage) = 0;
    virtual HRESULT SendEmbeddedError(int32_t dwErrorCode, LPCWSTR wzMessage, int32_t dwUIHint, int32_t* pnResult) = 0;
    virtual HRESULT SendEmbeddedProgress(int32_t dwProgressPercentage, int32_t dwOverallProgressPercentage, int32_t* pnResult) = 0;
    virtual HRESULT SetUpdate(LPCWSTR wzLocalSource, LPCWSTR wzDownloadSource, int64_t qwValue, int32_t hashType, uint8_t* rgbHash, int32_t cbHash) = 0;
    virtual HRESULT SetLocalSource(LPCWSTR wzPackageOrContainerId, LPCWSTR wzPayloadId, LPCWSTR wzPath) = 0;
    virtual HRESULT SetDownloadSource(LPCWSTR wzPackageOrContainerId, LPCWSTR wzPayloadId, LPCWSTR wzUrl, LPCWSTR wzUser, LPCWSTR wzPassword) = 0;
    virtual HRESULT SetVariableNumeric(LPCWSTR wzVariable, int64_t llValue) = 0;
    virtual HRESULT SetVariableString(LPCWSTR wzVariable, LPCWSTR wzValue) = 0;
    virtual HRESULT SetVariableVersion(LPCWSTR wzVariable, int64_t qwValue) = 0;
    virtual HRESULT CloseSplashScreen() = 0;
    virtual HRESULT Detect(void* hwndParent) = 0;
    virtual HRESULT Plan(int32_t action) = 0;
    virtual HRESULT Elevate(void* hwndParent) = 0;
    virtual HRESULT Apply(void* hwndParent) = 0;
    virtual HRESULT Quit(int32_t dwExitCode) = 0;
};

// StandardSetupTypeLib.IStandardLogging and IStandardUI
struct IStandardLogging : IUnknown
{
    virtual HRESULT LogError(LPCWSTR message) = 0;
};

struct IStandardUI : IUnknown
{
    virtual HRESULT SetOverallProgress(int32_t percentage) = 0;
    virtual HRESULT SetComplete(HRESULT hrStatus) = 0;
};

// Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Command, as marshalled: the action comes first
struct Command
{
    int32_t action;
};

// IUnknown for an object of class Derived; no virtual destructor, so the vtable holds the interface alone
template <class Interface, class Derived> class Unknown : public Interface
{
    std::atomic<uint32_t> m_references{1};

public:
    HRESULT QueryInterface(const void*, void** ppv) override
    {
        *ppv = this;
        AddRef();
        return S_OK;
    }

    uint32_t AddRef() override { return ++m_references; }

    uint32_t Release() override
    {
        uint32_t references = --m_references;
        if (0 == references)
        {
            delete static_cast<Derived*>(this);
        }
        return references;
    }
};

class StandardLogging : public Unknown<IStandardLogging, StandardLogging>
{
    IBootstrapperEngineCustom* m_engine;

public:
    explicit StandardLogging(IBootstrapperEngineCustom* engine) : m_engine(engine) { m_engine->AddRef(); }
    ~StandardLogging() { m_engine->Release(); }

    HRESULT LogError(LPCWSTR message) override { return m_engine->Log(LOG_LEVEL_ERROR, message); }
};

// Microsoft.Tools.WindowsInstallerXml.Bootstrapper.IBootstrapperApplication (BootstrapperCore 3.14)
class SetupApp : public Unknown<IUnknown, SetupApp>
{
    IBootstrapperEngineCustom* m_engine;
    IStandardLogging* m_logging;
    IStandardUI* m_ui;
    int32_t m_action;

    // Shows the final status and ends the setup with it
    void Finish(HRESULT hrStatus)
    {
        m_ui->SetComplete(hrStatus);
        m_engine->Quit(hrStatus);
    }

public:
    SetupApp(IBootstrapperEngineCustom* engine, int32_t action, IStandardLogging* logging, IStandardUI* ui)
        : m_engine(engine), m_logging(logging), m_ui(ui), m_action(action)
    {
        m_engine->AddRef();
        m_logging->AddRef();
        m_ui->AddRef();
    }

    ~SetupApp()
    {
        m_ui->Release();
        m_logging->Release();
        m_engine->Release();
    }

    virtual HRESULT OnStartup() { return m_engine->Detect(nullptr); }
    virtual int32_t OnShutdown() { return RESULT_NONE; }
    virtual int32_t OnSystemShutdown(uint32_t, int32_t nRecommendation) { return nRecommendation; }
    virtual int32_t OnDetectBegin(int32_t, int32_t) { return RESULT_NONE; }
    virtual int32_t OnDetectForwardCompatibleBundle(LPCWSTR, int32_t, LPCWSTR, int32_t, int64_t, int32_t nRecommendation) { return nRecommendation; }
    virtual int32_t OnDetectUpdateBegin(LPCWSTR, int32_t nRecommendation) { return nRecommendation; }
    virtual int32_t OnDetectUpdate(LPCWSTR, int64_t, int64_t, LPCWSTR, LPCWSTR, LPCWSTR, LPCWSTR, int32_t nRecommendation) { return nRecommendation; }
    virtual HRESULT OnDetectUpdateComplete(HRESULT, LPCWSTR) { return S_OK; }
    virtual int32_t OnDetectRelatedBundle(LPCWSTR, int32_t, LPCWSTR, int32_t, int64_t, int32_t) { return RESULT_NONE; }
    virtual int32_t OnDetectPackageBegin(LPCWSTR) { return RESULT_NONE; }
    virtual int32_t OnDetectCompatiblePackage(LPCWSTR, LPCWSTR) { return RESULT_NONE; }
    virtual int32_t OnDetectRelatedMsiPackage(LPCWSTR, LPCWSTR, int32_t, int64_t, int32_t) { return RESULT_NONE; }
    virtual int32_t OnDetectTargetMsiPackage(LPCWSTR, LPCWSTR, int32_t) { return RESULT_NONE; }
    virtual int32_t OnDetectMsiFeature(LPCWSTR, LPCWSTR, int32_t) { return RESULT_NONE; }
    virtual HRESULT OnDetectPackageComplete(LPCWSTR, HRESULT, int32_t) { return S_OK; }

    virtual HRESULT OnDetectComplete(HRESULT hrStatus)
    {
        if (hrStatus < 0)
        {
            Finish(hrStatus);
            return S_OK;
        }
        return m_engine->Plan(m_action);
    }

    virtual int32_t OnPlanBegin(int32_t) { return RESULT_NONE; }
    virtual int32_t OnPlanRelatedBundle(LPCWSTR, int32_t*) { return RESULT_NONE; }
    virtual int32_t OnPlanPackageBegin(LPCWSTR, int32_t*) { return RESULT_NONE; }
    virtual int32_t OnPlanCompatiblePackage(LPCWSTR, int32_t*) { return RESULT_NONE; }
    virtual int32_t OnPlanTargetMsiPackage(LPCWSTR, LPCWSTR, int32_t*) { return RESULT_NONE; }
    virtual int32_t OnPlanMsiFeature(LPCWSTR, LPCWSTR, int32_t*) { return RESULT_NONE; }
    virtual HRESULT OnPlanPackageComplete(LPCWSTR, HRESULT, int32_t, int32_t, int32_t, int32_t) { return S_OK; }

    virtual HRESULT OnPlanComplete(HRESULT hrStatus)
    {
        if (hrStatus < 0)
        {
            Finish(hrStatus);
            return S_OK;
        }
        return m_engine->Apply(nullptr);
    }

    virtual int32_t OnApplyBegin() { return RESULT_NONE; }
    virtual HRESULT OnApplyPhaseCount(int32_t) { return S_OK; }
    virtual int32_t OnElevate() { return RESULT_NONE; }

    virtual int32_t OnProgress(int32_t, int32_t dwOverallPercentage)
    {
        m_ui->SetOverallProgress(dwOverallPercentage);
        return RESULT_NONE;
    }

    virtual int32_t OnError(int32_t, LPCWSTR, int32_t, LPCWSTR wzError, int32_t, int32_t, LPCWSTR*, int32_t nRecommendation)
    {
        m_logging->LogError(wzError);
        return nRecommendation;
    }

    virtual int32_t OnRegisterBegin() { return RESULT_NONE; }
    virtual HRESULT OnRegisterComplete(HRESULT) { return S_OK; }
    virtual int32_t OnCacheBegin() { return RESULT_NONE; }
    virtual int32_t OnCachePackageBegin(LPCWSTR, int32_t, int64_t) { return RESULT_NONE; }
    virtual int32_t OnCacheAcquireBegin(LPCWSTR, LPCWSTR, int32_t, LPCWSTR) { return RESULT_NONE; }

    virtual int32_t OnCacheAcquireProgress(LPCWSTR, LPCWSTR, int64_t, int64_t, int32_t dwOverallPercentage)
    {
        return OnProgress(0, dwOverallPercentage);
    }

    virtual int32_t OnResolveSource(LPCWSTR, LPCWSTR, LPCWSTR, LPCWSTR) { return RESULT_NONE; }
    virtual int32_t OnCacheAcquireComplete(LPCWSTR, LPCWSTR, HRESULT, int32_t nRecommendation) { return nRecommendation; }
    virtual int32_t OnCacheVerifyBegin(LPCWSTR, LPCWSTR) { return RESULT_NONE; }
    virtual int32_t OnCacheVerifyComplete(LPCWSTR, LPCWSTR, HRESULT, int32_t nRecommendation) { return nRecommendation; }
    virtual int32_t OnCachePackageComplete(LPCWSTR, HRESULT, int32_t nRecommendation) { return nRecommendation; }
    virtual HRESULT OnCacheComplete(HRESULT) { return S_OK; }
    virtual int32_t OnExecuteBegin(int32_t) { return RESULT_NONE; }
    virtual int32_t OnExecutePackageBegin(LPCWSTR, int32_t) { return RESULT_NONE; }
    virtual int32_t OnExecutePatchTarget(LPCWSTR, LPCWSTR) { return RESULT_NONE; }

    virtual int32_t OnExecuteProgress(LPCWSTR, int32_t dwProgressPercentage, int32_t dwOverallPercentage)
    {
        return OnProgress(dwProgressPercentage, dwOverallPercentage);
    }

    virtual int32_t OnExecuteMsiMessage(LPCWSTR, int32_t, int32_t, LPCWSTR, int32_t, LPCWSTR*, int32_t nRecommendation) { return nRecommendation; }
    virtual int32_t OnExecuteFilesInUse(LPCWSTR, int32_t, LPCWSTR*) { return RESULT_NONE; }
    virtual int32_t OnExecutePackageComplete(LPCWSTR, HRESULT, int32_t, int32_t nRecommendation) { return nRecommendation; }
    virtual HRESULT OnExecuteComplete(HRESULT) { return S_OK; }
    virtual HRESULT OnUnregisterBegin() { return S_OK; }
    virtual HRESULT OnUnregisterComplete(HRESULT) { return S_OK; }

    virtual int32_t OnApplyComplete(HRESULT hrStatus, int32_t)
    {
        Finish(hrStatus);
        return RESULT_NONE;
    }

    virtual int32_t OnLaunchApprovedExeBegin() { return RESULT_NONE; }
    virtual HRESULT OnLaunchApprovedExeComplete(HRESULT, int32_t) { return S_OK; }
};

extern "C" HRESULT CreateLoggingImpl(IBootstrapperEngineCustom* engine, IStandardLogging** standardLogging)
{
    *standardLogging = new StandardLogging(engine);
    return S_OK;
}

extern "C" HRESULT CreateSetupAppImpl(IBootstrapperEngineCustom* engine, Command* command, IStandardLogging* standardLogging,
                                      IStandardUI* standardUI, IUnknown** bootstrapperApplication)
{
    *bootstrapperApplication = new SetupApp(engine, command->action, standardLogging, standardUI);
    return S_OK;
}
