/*
 * Backs the AI assistant panel of a drone ground control station. It keeps the provider, model,
 * key and sign-in settings, and turns a typed or spoken question into a system prompt plus recent
 * chat history. That goes to one of four chat back ends through AiAgentService, and the class then
 * acts on the tags the model writes back. A reply with [REQUEST: ...] tags gets one silent
 * follow-up turn carrying parameter values or a map capture; [COMMAND: ...] tags are then stripped
 * from the shown text and run against MainViewModel, with vehicle-moving or link-changing ones
 * confirmed by the user first. The same class drives a parameter script panel that compares pasted
 * name/value lines with the drone's values and writes chosen rows, and a small text terminal for
 * parameter, arm, mode, calibration and reboot commands. Most settings changes persist through the
 * parent's SaveAppConfigCommand, and work raised by speech events or model commands is posted to
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;

namespace GcsX.ViewModels;

public partial class AiAgentViewModel : ViewModelBase
{
    /// <summary>
    /// Owner view model. Nearly every action, settings save and piece of drone state this class
    /// reads or changes goes through it, from telemetry and parameters to map triggers and the
    /// confirmation dialog delegate.
    /// </summary>
    private readonly MainViewModel _parent;
    /// <summary>
    /// Speech source whose four events are subscribed in the constructor. Its callbacks are not
    /// assumed to arrive on the UI thread, so each handler below posts its work to the dispatcher
    /// before touching bound properties.
    /// </summary>
    private readonly ISpeechService _speechService;
    /// <summary>
    /// Cancellation source for the one request in flight. A new one is created per send, cancelled
    /// by StopGeneration, and disposed and set to null in the send's finally block, so it is null
    /// whenever nothing is generating.
    /// </summary>
    private System.Threading.CancellationTokenSource _cts;

    /// <summary>
    /// Download progress of the speech model in percent, reset to 0 when the service reports a
    /// finished or failed download (see HandleSpeechDownloadProgressChanged).
    /// </summary>
    [ObservableProperty]
    private double _speechDownloadProgress;

    /// <summary>
    /// True only while the reported progress is in the range 0 to just under 100; the view can use
    /// it to show or hide the progress bar.
    /// </summary>
    [ObservableProperty]
    private bool _isSpeechDownloading;

    /// <summary>
    /// Sets up key defaults, initial picker selections and speech events, then seeds the chat with
    /// a greeting. The greeting becomes the first ChatMessages entry and is later sent as a "model"
    /// turn inside the history window.
    /// </summary>
    public AiAgentViewModel(MainViewModel parent, ISpeechService speechService)
    {
        _parent = parent;
        _speechService = speechService;

        // When no key is set, the Gemini key is taken from the environment: GEMINI_API_KEY first,
        // GOOGLE_API_KEY only when the first is unset. The value is trimmed, and a whitespace-only
        // value is ignored.
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            var envKey = Environment.GetEnvironmentVariable("GEMINI_API_KEY") ?? Environment.GetEnvironmentVariable("GOOGLE_API_KEY");
            if (!string.IsNullOrWhiteSpace(envKey))
            {
                ApiKey = envKey.Trim();
            }
        }

        // Initial selections are written to the backing fields, not the properties, so the setters
        // do not write ids back, raise change events or save during construction. With the default
        // provider "Groq" the model is looked up by GroqModelId in the Groq list; a stored id not
        // in the list falls back to the first entry.
        var initModelId = AiProvider == "Groq" ? GroqModelId : GcpModelId;
        _selectedModel = AvailableModels.FirstOrDefault(m => m.Id == initModelId) ?? AvailableModels.FirstOrDefault();
        _selectedThinkingLevel = AvailableThinkingLevels.FirstOrDefault(l => l.Id == ThinkingLevel) ?? AvailableThinkingLevels.FirstOrDefault();
        _selectedOpenRouterModel = AvailableOpenRouterModels.FirstOrDefault(m => m.Id == OpenRouterModelId) ?? AvailableOpenRouterModels.FirstOrDefault();

        // Recognised text, errors, listening state and download progress arrive as events; each
        // handler marshals to the UI thread before changing bound state.
        _speechService.SpeechRecognized += OnSpeechRecognized;
        _speechService.ErrorOccurred += OnSpeechError;
        _speechService.ListeningStateChanged += OnSpeechListeningStateChanged;
        _speechService.DownloadProgressChanged += HandleSpeechDownloadProgressChanged;

        // Added as an AI message, so the chat never starts empty; ClearChat later restores the
        // same shape with its own notice.
        ChatMessages.Add(new ChatMessage
        {
            Sender = "AI",
            IsUser = false,
            Message = "안녕하세요! GcsX AI 어시스턴트입니다. 구글 계정으로 로그인한 뒤 드론의 비행 상태나 파라미터에 대해 자유롭게 질문해보세요. 또한, '드론 연결해줘', '재시작해줘', 'BATT_MONITOR 값을 4로 변경해줘', '펌웨어 업로드 화면 열어줘' 같이 비행 제어나 설정 작업을 지시해주시면 직접 요청을 수행할 수 있습니다!",
            Timestamp = DateTime.Now
        });
    }

    /// <summary>
    /// Computed from AiProvider: the Groq list only for "Groq", the Google list for every other
    /// provider, "OpenRouter" and "AIS Server" included. It raises no change event of its own;
    /// OnAiProviderChanged announces it when the provider switches.
    /// </summary>
    public List<ModelItem> AvailableModels
    {
        get => AiProvider == "Groq" ? AvailableGroqModels : AvailableGoogleModels;
    }

    /// <summary>
    /// Model id used for every non-Groq call to GenerateContentAsync and for the context-limit
    /// lookup of the fallback usage meter; kept in step with SelectedModel while the provider is
    /// not Groq.
    /// </summary>
    [ObservableProperty]
    private string _gcpModelId = "gemini-3.5-flash";

    /// <summary>
    /// Groq model id; a blank value is replaced by "llama-3.3-70b-versatile" at send time and in
    /// the usage meter.
    /// </summary>
    [ObservableProperty]
    private string _groqModelId = "llama-3.3-70b-versatile";

    /// <summary>
    /// The id and the selection sync both ways. The setter writes the id only when it differs, and
    /// this handler writes the selection only when it differs, so one change settles after a single
    /// round trip instead of looping. An id not found in the list leaves the selection as it was.
    /// </summary>
    partial void OnGcpModelIdChanged(string value)
    {
        if (AiProvider != "Groq")
        {
            var match = AvailableModels.FirstOrDefault(m => m.Id == value);
            if (match != null && SelectedModel != match) SelectedModel = match;
        }
    }

    /// <summary>
    /// Same two-way sync for the Groq id, applied only while Groq is the provider, because only
    /// then does AvailableModels hold the Groq list the id is searched in.
    /// </summary>
    partial void OnGroqModelIdChanged(string value)
    {
        if (AiProvider == "Groq")
        {
            var match = AvailableModels.FirstOrDefault(m => m.Id == value);
            if (match != null && SelectedModel != match) SelectedModel = match;
        }
    }

    /// <summary>
    /// Selected entry of AvailableModels; assign it through the SelectedModel property so that the
    /// matching id field follows.
    /// </summary>
    private ModelItem _selectedModel;

    /// <summary>
    /// Choices shown for the non-Groq providers; Id is what gets stored in GcpModelId, sent to the
    /// service and matched by substring in GetModelContextLimit.
    /// </summary>
    public List<ModelItem> AvailableGoogleModels { get; } = new()
        {
            new ModelItem { Id = "gemini-3.5-flash", DisplayName = "gemini-3.5-flash", Description = "최신 차세대 Flash 모델로, 향상된 추론 성능과 빠른 응답 속도의 이상적인 균형을 제공합니다." },
            new ModelItem { Id = "gemini-3.1-flash-lite", DisplayName = "gemini-3.1-flash-lite (Stable)", Description = "극도의 가성비와 초고속 응답 속도가 필요할 때 적합한 초경량 모델입니다." },
            new ModelItem { Id = "gemini-3-flash-preview", DisplayName = "gemini-3-flash-preview (Preview)", Description = "차세대 Gemini 3 Flash 모델의 프리뷰 버전입니다." },
            new ModelItem { Id = "gemini-2.5-flash", DisplayName = "gemini-2.5-flash", Description = "기본 플래시 모델로, 일반적인 질문과 요약 작업에 권장되는 균형 잡힌 모델입니다." },
            new ModelItem { Id = "gemini-2.5-pro", DisplayName = "gemini-2.5-pro", Description = "복잡한 코딩 문제 해결 및 멀티스텝 분석에 특화된 최고 성능의 프로 모델입니다." }
        };

    /// <summary>
    /// Choices shown for Groq; each Id is matched against GroqModelId and sent as the Groq model
    /// name.
    /// </summary>
    public List<ModelItem> AvailableGroqModels { get; } = new()
        {
            new ModelItem { Id = "llama-3.3-70b-versatile", DisplayName = "Llama 3.3 70B Versatile", Description = "Groq LPU 기반 Meta의 고성능 70B 모델로, 드론 코딩 및 분석에 탁월합니다." },
            new ModelItem { Id = "llama-3.1-8b-instant", DisplayName = "Llama 3.1 8B Instant", Description = "속도가 극도로 빠른 Meta의 경량 8B 모델입니다." },
            new ModelItem { Id = "gemma2-9b-it", DisplayName = "Gemma 2 9B IT", Description = "지시 수행 성능이 극대화된 Google의 오픈소스 9B 모델입니다." },
            new ModelItem { Id = "qwen-2.5-coder-32b", DisplayName = "Qwen 2.5 Coder 32B", Description = "코딩 및 정밀 분석에 특화된 알리바바의 32B 모델입니다." }
        };

    /// <summary>
    /// Writes the chosen model's Id into whichever id field belongs to the current provider. A null
    /// value, or the value already selected, changes nothing else, because SetProperty reports no
    /// change and the null check stops the write.
    /// </summary>
    public ModelItem SelectedModel
    {
        get => _selectedModel;
        set
        {
            if (SetProperty(ref _selectedModel, value) && value != null)
            {
                if (AiProvider == "Groq")
                {
                    if (GroqModelId != value.Id) GroqModelId = value.Id;
                }
                else
                {
                    if (GcpModelId != value.Id) GcpModelId = value.Id;
                }
            }
        }
    }

    /// <summary>
    /// Thinking level id passed to GenerateContentAsync; when set from the picker it is one of the
    /// Ids in AvailableThinkingLevels.
    /// </summary>
    [ObservableProperty]
    private string _thinkingLevel = "low";

    /// <summary>
    /// Keeps SelectedThinkingLevel in step with the id and saves settings on every change,
    /// including changes that started from the picker through the setter below.
    /// </summary>
    partial void OnThinkingLevelChanged(string value)
    {
        var match = AvailableThinkingLevels.FirstOrDefault(l => l.Id == value);
        if (match != null && SelectedThinkingLevel != match) SelectedThinkingLevel = match;
        _parent.SaveAppConfigCommand.Execute(null);
    }

    /// <summary>
    /// "off" is a normal choice here; its id is passed to the service as the string "off" like any
    /// other level.
    /// </summary>
    public List<ThinkingLevelItem> AvailableThinkingLevels { get; } = new()
        {
            new ThinkingLevelItem { Id = "off", DisplayName = "Off (사용 안 함)" },
            new ThinkingLevelItem { Id = "low", DisplayName = "Low (낮음)" },
            new ThinkingLevelItem { Id = "medium", DisplayName = "Medium (보통)" },
            new ThinkingLevelItem { Id = "high", DisplayName = "High (높음)" }
        };

    private ThinkingLevelItem _selectedThinkingLevel;
    /// <summary>
    /// Picker-facing wrapper over ThinkingLevel. Setting it writes the Id only when different,
    /// which then runs OnThinkingLevelChanged and its save; that handler finds the selection
    /// already equal and stops.
    /// </summary>
    public ThinkingLevelItem SelectedThinkingLevel
    {
        get => _selectedThinkingLevel;
        set
        {
            if (SetProperty(ref _selectedThinkingLevel, value) && value != null)
            {
                if (ThinkingLevel != value.Id) ThinkingLevel = value.Id;
            }
        }
    }

    /// <summary>
    /// Gemini key. It is passed with the access token to GenerateContentAsync, and in the send
    /// precheck it counts as the key for every provider except Groq and OpenRouter.
    /// </summary>
    [ObservableProperty]
    private string _apiKey = string.Empty;

    /// <summary>
    /// Key used only for Groq requests and for Groq's precheck in SendChatMessageAsync.
    /// </summary>
    [ObservableProperty]
    private string _groqApiKey = string.Empty;

    /// <summary>
    /// Provider name compared by exact, case-sensitive string. "Google", "Groq", "OpenRouter" and
    /// "AIS Server" each enable a branch somewhere in this class; any other value falls into the
    /// Google-style branch of SendChatMessageAsync.
    /// </summary>
    [ObservableProperty]
    private string _aiProvider = "Groq";

    /// <summary>
    /// Refreshes every provider flag and the model list, then reselects a model from the new list:
    /// the stored id for that provider if present, otherwise the first entry. Reselecting goes
    /// through the setter, so for non-Groq providers the fallback also overwrites GcpModelId before
    /// the save.
    /// </summary>
    partial void OnAiProviderChanged(string value)
    {
        OnPropertyChanged(nameof(IsGoogleProvider));
        OnPropertyChanged(nameof(IsGroqProvider));
        OnPropertyChanged(nameof(IsGoogleOrGroqProvider));
        OnPropertyChanged(nameof(IsOpenRouterProvider));
        OnPropertyChanged(nameof(IsAisProvider));
        OnPropertyChanged(nameof(AvailableModels));

        var targetModelId = value == "Groq" ? GroqModelId : GcpModelId;
        var match = AvailableModels.FirstOrDefault(m => m.Id == targetModelId);
        if (match != null)
        {
            SelectedModel = match;
        }
        else if (AvailableModels.Count > 0)
        {
            SelectedModel = AvailableModels[0];
        }
        _parent.SaveAppConfigCommand.Execute(null);
    }

    // ── OpenRouter Settings ────────────────────────────────────────────────────────

    [ObservableProperty]
    private string _openRouterApiKey = string.Empty;

    /// <summary>
    /// Every change of the key value requests a settings save.
    /// </summary>
    partial void OnOpenRouterApiKeyChanged(string value)
    {
        _parent.SaveAppConfigCommand.Execute(null);
    }

    /// <summary>
    /// Model used only when UseDefaultOpenRouter is false; in default mode requests go to the
    /// "openrouter/free" model id and this value is ignored.
    /// </summary>
    [ObservableProperty]
    private string _openRouterModelId = "meta-llama/llama-3-8b-instruct:free";

    partial void OnOpenRouterModelIdChanged(string value)
    {
        var match = AvailableOpenRouterModels.FirstOrDefault(m => m.Id == value);
        if (match != null && SelectedOpenRouterModel != match) SelectedOpenRouterModel = match;
        _parent.SaveAppConfigCommand.Execute(null);
    }

    /// <summary>
    /// Default mode takes the key from the environment variable below and uses "openrouter/free";
    /// custom mode uses the typed key and OpenRouterModelId.
    /// </summary>
    [ObservableProperty]
    private bool _useDefaultOpenRouter = true;

    partial void OnUseDefaultOpenRouterChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOpenRouterCustomVisible));
        _parent.SaveAppConfigCommand.Execute(null);
    }

    /// <summary>
    /// Inverse of UseDefaultOpenRouter with no backing field, so its change event is raised by hand
    /// in OnUseDefaultOpenRouterChanged.
    /// </summary>
    public bool IsOpenRouterCustomVisible => !UseDefaultOpenRouter;

    /// <summary>
    /// Environment variable read by ResolveOpenRouterKey in default mode and named in the error
    /// text shown when it is unset.
    /// </summary>
    public const string OpenRouterKeyEnvVar = "GCSX_OPENROUTER_KEY";

    /// <summary>
    /// OpenRouter choices; the ":free" suffix is part of the id string sent to the service, not a
    /// display hint.
    /// </summary>
    public List<ModelItem> AvailableOpenRouterModels { get; } = new()
    {
        new ModelItem { Id = "meta-llama/llama-3-8b-instruct:free", DisplayName = "Llama 3 8B Instruct (Free)", Description = "Meta의 고성능 경량 오픈소스 모델로, 빠르고 일관된 텍스트 응답을 제공합니다." },
        new ModelItem { Id = "google/gemma-2-9b-it:free", DisplayName = "Gemma 2 9B IT (Free)", Description = "Google의 소형 언어 모델 제품군으로, 뛰어난 지시 이행 능력과 효율성을 갖췄습니다." },
        new ModelItem { Id = "mistralai/mistral-7b-instruct:free", DisplayName = "Mistral 7B Instruct (Free)", Description = "Mistral AI의 대표 소형 모델로, 영어 및 코드 생성 작업에 강점이 있습니다." },
        new ModelItem { Id = "qwen/qwen-2-7b-instruct:free", DisplayName = "Qwen 2 7B Instruct (Free)", Description = "Alibaba의 최첨단 다국어 모델로, 한국어를 포함한 아시아 언어 처리에 우수합니다." },
        new ModelItem { Id = "microsoft/phi-3-mini-128k-instruct:free", DisplayName = "Phi 3 Mini 128k Instruct (Free)", Description = "Microsoft의 초경량 고성능 모델로, 128k의 긴 컨텍스트 윈도우를 지원합니다." }
    };

    private ModelItem _selectedOpenRouterModel;
    /// <summary>
    /// Same setter and handler pairing as SelectedModel, so the OpenRouter id and the selection
    /// settle after one round and every real change is saved by OnOpenRouterModelIdChanged.
    /// </summary>
    public ModelItem SelectedOpenRouterModel
    {
        get => _selectedOpenRouterModel;
        set
        {
            if (SetProperty(ref _selectedOpenRouterModel, value) && value != null)
            {
                if (OpenRouterModelId != value.Id) OpenRouterModelId = value.Id;
            }
        }
    }

    /// <summary>
    /// Chooses the AIS endpoint: "Share" picks one URL, every other value the other one (see
    /// AisChatBaseUrl).
    /// </summary>
    [ObservableProperty]
    private string _aisServerMode = "Dev";

    partial void OnAisServerModeChanged(string value)
    {
        _parent.SaveAppConfigCommand.Execute(null);
    }

    /// <summary>
    /// Expression-bodied flags with no backing field; OnAiProviderChanged raises their change
    /// events so bound settings sections show or hide together.
    /// </summary>
    public bool IsGoogleProvider => AiProvider == "Google";
    public bool IsGroqProvider => AiProvider == "Groq";
    public bool IsGoogleOrGroqProvider => AiProvider == "Google" || AiProvider == "Groq";

    // ── AIS Server Provider Computed Properties ──────────────────────────────
    public bool IsOpenRouterProvider => AiProvider == "OpenRouter";
    public bool IsAisProvider => AiProvider == "AIS Server";
    /// <summary>The AIS chat endpoint of the chosen server mode.</summary>
    private string AisChatBaseUrl => AisServerMode == "Share"
        ? "https://ais-pre.example/api/chat"
        : "https://ais-dev.example/api/chat";

    // ── Google OAuth 2.0 Settings (AIS Server Integration) ──────────────────
    [ObservableProperty]
    private string _oAuthClientId = "YOUR_OAUTH_CLIENT_ID.apps.googleusercontent.com";

    /// <summary>
    /// Bearer token for Google-style requests. It is replaced on login, at the startup refresh, in
    /// the pre-send refresh and after an auth error.
    /// </summary>
    [ObservableProperty]
    private string? _oAuthAccessToken;

    /// <summary>
    /// Stored refresh token. Empty means no silent refresh is possible, which
    /// EnsureAccessTokenFreshAsync and InitializeAsync both treat as nothing to do.
    /// </summary>
    [ObservableProperty]
    private string? _oAuthRefreshToken = string.Empty;

    /// <summary>
    /// ID token, the credential passed to every AIS Server call instead of the access token or a
    /// key; it is renewed whenever the access token is refreshed.
    /// </summary>
    [ObservableProperty]
    private string? _oAuthIdToken;

    // When the current access token expires, measured by this client (Google's
    // `expires_in` hands the *client* a countdown, not an absolute time). Unknown
    // for sessions that predate this tracking — those refresh once on first use.
    private DateTime _accessTokenExpiresUtc = DateTime.MinValue;

    // Refresh a little ahead of expiry so a request in flight never carries a
    // token that dies mid-way.
    private static readonly TimeSpan TokenRefreshMargin = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Login state is derived from this field alone: IsLoggedIn is true exactly when it is
    /// non-empty, and the attribute re-announces it on each change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoggedIn))]
    private string? _userEmail;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private string? _userPicture;

    /// <summary>
    /// Busy flag set around the startup refresh and both login commands and cleared in their
    /// finally blocks, so it never stays set after an exception.
    /// </summary>
    [ObservableProperty]
    private bool _isLoggingIn;

    /// <summary>
    /// Each view model owns its own auth and agent service instances, created with the object and
    /// never replaced.
    /// </summary>
    private readonly GcsX.Services.AuthService _authService = new();
    private readonly GcsX.Services.AiAgentService _aiAgentService = new();

    /// <summary>
    /// Set while a send is in progress. SendChatMessageAsync returns early while it is true, and
    /// StopGeneration acts only while it is true.
    /// </summary>
    [ObservableProperty]
    private bool _isGenerating;

    /// <summary>
    /// Panel expansion persists across runs; the CLOSE_AI_VIEW model command sets it to false.
    /// </summary>
    [ObservableProperty]
    private bool _isAiPanelExpanded;

    partial void OnIsAiPanelExpandedChanged(bool value)
    {
        _parent.SaveAppConfigCommand.Execute(null);
    }

    /// <summary>
    /// Settings and script panels are mutually exclusive; see OnIsSettingsOpenChanged and
    /// ToggleScript.
    /// </summary>
    [ObservableProperty]
    private bool _isSettingsOpen;

    /// <summary>
    /// Turns the relative expires_in into an absolute UTC time. Example: expires_in 3599 at
    /// 10:00:00 UTC gives 10:59:59. A zero or negative value is treated as one hour from now.
    /// </summary>
    private void RecordTokenExpiry(TokenResponse tokens)
    {
        _accessTokenExpiresUtc = tokens.expires_in > 0
            ? DateTime.UtcNow.AddSeconds(tokens.expires_in)
            : DateTime.UtcNow.AddHours(1);
    }

    /// <summary>
    /// Access tokens live about an hour and do not renew on their own: once
    /// expired, every request 401s ("Request is missing required authentication
    /// credential") no matter how often the user retries. Refreshes with the
    /// stored refresh token when the access token is missing, already past its
    /// saved expiry, or inside the grace margin. False when the token could not
    /// be renewed.
    /// </summary>
    private async Task<bool> EnsureAccessTokenFreshAsync()
    {
        // Without a refresh token or client ID nothing can be renewed, so the caller proceeds with
        // whatever token it already holds rather than failing.
        if (string.IsNullOrEmpty(OAuthRefreshToken) ||
            string.IsNullOrEmpty(OAuthClientId))
        {
            return true;
        }

        // Counts as fresh only when a token exists and its expiry is more than two minutes away.
        // Example: expiry 12:00 and now 11:57 gives 11:59, earlier than 12:00, so no refresh; at
        // 11:58:30 the sum is 12:00:30 and a refresh runs. The MinValue default always fails this
        // test.
        if (!string.IsNullOrEmpty(OAuthAccessToken) &&
            DateTime.UtcNow + TokenRefreshMargin < _accessTokenExpiresUtc)
        {
            return true;
        }

        // Item1 is the token response and Item2 the error text. Either an error or a missing
        // response counts as failure and leaves the old tokens in place.
        var result = await _authService.RefreshTokenAsync(OAuthClientId, OAuthRefreshToken);
        if (result.Item2 != null || result.Item1 == null)
        {
            return false;
        }

        // The ID token is replaced as well, because AIS calls authenticate with it.
        OAuthAccessToken = result.Item1.access_token;
        OAuthIdToken = result.Item1.id_token;
        // Only a non-empty refresh token from the response replaces the stored one; an empty one
        // keeps the old token usable.
        if (!string.IsNullOrEmpty(result.Item1.refresh_token))
        {
            OAuthRefreshToken = result.Item1.refresh_token;
        }
        RecordTokenExpiry(result.Item1);
        return true;
    }

    /// <summary>
    /// Startup step that silently signs in from a stored refresh token, then primes the token-usage
    /// meter. Failures in the sign-in part become ErrorMessage text instead of escaping to the
    /// caller, and the usage probe swallows its own errors.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Automatically restore login if refresh token exists
        if (!string.IsNullOrEmpty(OAuthRefreshToken) && !string.IsNullOrEmpty(OAuthClientId))
        {
            IsLoggingIn = true;
            ErrorMessage = null;
            
            try
            {
                // Same refresh call as EnsureAccessTokenFreshAsync, but the profile is loaded
                // afterwards so the header shows who is signed in.
                var (tokens, refreshError) = await _authService.RefreshTokenAsync(OAuthClientId, OAuthRefreshToken);
                if (refreshError == null && tokens != null)
                {
                    OAuthAccessToken = tokens.access_token;
                    OAuthIdToken = tokens.id_token;
                    RecordTokenExpiry(tokens);
                    // Google may rotate the refresh token; keep the newest one or the
                    // next silent refresh fails once the old one is retired.
                    if (!string.IsNullOrEmpty(tokens.refresh_token))
                    {
                        OAuthRefreshToken = tokens.refresh_token;
                    }
                    
                    // Profile fields fill the header, and UserEmail also turns on IsLoggedIn. A
                    // null profile leaves the previous values untouched.
                    var userInfo = await _authService.FetchUserInfoAsync(OAuthAccessToken);
                    if (userInfo != null)
                    {
                        UserEmail = userInfo.email;
                        UserName = userInfo.name;
                        UserPicture = userInfo.picture;
                    }
                }
                else
                {
                    // The error is shown, but the stored refresh token is kept, so a later start
                    // tries the same token again.
                    ErrorMessage = "자동 로그인 실패: " + refreshError;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "자동 로그인 중 오류 발생: " + ex.Message;
            }
            finally
            {
                IsLoggingIn = false;
            }
        }

        // Populate AIS-Server token usage meter on initial application boot using a lightweight dummy request
        if (AiProvider == "AIS Server" || AiProvider == "Google")
        {
            // Runs after the sign-in attempt, so the probe carries the ID token that may have just
            // been renewed.
            await FetchInitialAisTokenUsageAsync();
        }
    }

    [ObservableProperty]
    private double _chatFontSize = 13.0;

    /// <summary>
    /// Font size changes are saved at once.
    /// </summary>
    partial void OnChatFontSizeChanged(double value)
    {
        _parent.SaveAppConfigCommand.Execute(null);
    }

    /// <summary>
    /// Fixed list for the font size picker; 13 matches the field default.
    /// </summary>
    public List<double> AvailableFontSizes { get; } = new()
        {
            11.0, 12.0, 13.0, 14.0, 15.0, 16.0, 18.0, 20.0
        };

    [ObservableProperty]
    private string _chatInputText = string.Empty;

    /// <summary>
    /// When false, BuildSystemPrompt sends only the fixed instructions, with no telemetry,
    /// parameters, logs or map text.
    /// </summary>
    [ObservableProperty]
    private bool _sendContext = true;

    /// <summary>
    /// Usage line under the chat; empty text hides the row through HasLastTokenUsage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastTokenUsage))]
    private string _lastTokenUsageText = string.Empty;

    /// <summary>
    /// Fill of the usage bar in percent; it stays within 0 to 100 as long as the reported usage
    /// does not exceed its total or limit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastTokenUsage))]
    private double _lastTokenUsagePercent = 0.0;

    /// <summary>
    /// Single status and error line. It is also used for progress notes such as the token-refresh
    /// message and for text the login callback hands over.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage;

    /// <summary>
    /// Display list and history source: each send includes up to ten entries from here ahead of the
    /// new question.
    /// </summary>
    public ObservableCollection<ChatMessage> ChatMessages { get; } = new();

    /// <summary>
    /// Mirrors the state the speech service reports; the toggle command never sets it directly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeechIconText))]
    [NotifyPropertyChangedFor(nameof(SpeechButtonBackground))]
    private bool _isListeningSpeech;

    /// <summary>
    /// Images waiting to go out with the next message; each keeps both a display object and the
    /// base64 payload that is sent.
    /// </summary>
    public ObservableCollection<PastedImageItem> PastedImages { get; } = new();

    /// <summary>
    /// Non-null opens the full-size preview; IsImagePreviewOpen follows it through the attribute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImagePreviewOpen))]
    private object? _previewImageSource;

    public bool HasPastedImages => PastedImages.Count > 0;

    /// <summary>
    /// HasPastedImages is computed from the collection, so it is raised by hand after every change
    /// to it.
    /// </summary>
    public void AddPastedImage(object imageSource, string base64)
    {
        PastedImages.Add(new PastedImageItem { ImageSource = imageSource, Base64 = base64 });
        OnPropertyChanged(nameof(HasPastedImages));
    }

    [RelayCommand]
    private void RemovePastedImage(PastedImageItem item)
    {
        // A null item, as a command parameter can be, is ignored.
        if (item != null)
        {
            PastedImages.Remove(item);
            OnPropertyChanged(nameof(HasPastedImages));
        }
    }

    [RelayCommand]
    private void ClearPastedImages()
    {
        // Also called by SendChatMessageAsync, which copies the list first because clearing
        // empties the same collection the request needs.
        PastedImages.Clear();
        OnPropertyChanged(nameof(HasPastedImages));
    }

    public bool IsImagePreviewOpen => PreviewImageSource != null;

    [RelayCommand]
    public void OpenImagePreview(object? imageSource)
    {
        PreviewImageSource = imageSource;
    }

    [RelayCommand]
    public void CloseImagePreview()
    {
        PreviewImageSource = null;
    }

    // ── Speech Recognition Commands ──────────────────────────────────────────

    public bool IsSpeechSupported => _speechService.IsSupported;

    /// <summary>
    /// Icon and colour switch on IsListeningSpeech and are notified through its attributes.
    /// </summary>
    public string SpeechIconText => IsListeningSpeech ? "⏹" : "🎤";
    public string SpeechButtonBackground => IsListeningSpeech ? "#FF4F5E" : "#2A2A30";

    /// <summary>
    /// Only asks the service to start or stop; IsListeningSpeech changes later, when the service
    /// reports back through ListeningStateChanged.
    /// </summary>
    [RelayCommand]
    private void ToggleSpeechListening()
    {
        if (IsListeningSpeech)
        {
            _speechService.Stop();
        }
        else
        {
            _speechService.Start();
        }
    }

    /// <summary>
    /// The recognised text replaces the input box and is sent at once. If a reply is still being
    /// generated, SendChatMessageAsync returns early and the text simply stays in the input box.
    /// </summary>
    private void OnSpeechRecognized(string text)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            ChatInputText = text;
            // Auto-submit the recognized message to AI
            await SendChatMessageAsync();
        });
    }

    /// <summary>
    /// Service errors share the line used for chat errors, replacing whatever was shown.
    /// </summary>
    private void OnSpeechError(string error)
    {
        Dispatcher.UIThread.Post(() =>
        {
            ErrorMessage = error;
        });
    }

    private void OnSpeechListeningStateChanged(bool isListening)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsListeningSpeech = isListening;
        });
    }

    /// <summary>
    /// Progress outside [0, 100) means finished or failed. Example: 42.5 shows the bar at 42.5,
    /// while 100 or -1 hides it and resets the value to 0.
    /// </summary>
    private void HandleSpeechDownloadProgressChanged(double progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (progress < 0 || progress >= 100)
            {
                IsSpeechDownloading = false;
                SpeechDownloadProgress = 0;
            }
            else
            {
                IsSpeechDownloading = true;
                SpeechDownloadProgress = progress;
            }
        });
    }

    /// <summary>
    /// Approximate context size, used only for the usage bar of calls that report no quota.
    /// Matching is by lowercase substring and order matters: the pro checks run before the general
    /// "gemini" check. Examples: "gemini-3.5-flash" gives 1048576, "gemma2-9b-it" 8192,
    /// "qwen-2.5-coder-32b" 32768, and "openrouter/free" the 128000 fallback.
    /// </summary>
    private int GetModelContextLimit(string modelId)
    {
        // Null or empty ids get the same 128000 fallback as unknown ones.
        if (string.IsNullOrEmpty(modelId)) return 128000;
        var lower = modelId.ToLowerInvariant();

        if (lower.Contains("gemini-2.5-pro") || lower.Contains("gemini-1.5-pro") || lower.Contains("gemini-2.0-pro"))
            return 2097152;
        if (lower.Contains("gemini"))
            return 1048576;
        if (lower.Contains("llama-3.3") || lower.Contains("llama-3.1") || lower.Contains("llama-3"))
            return 128000;
        if (lower.Contains("gemma"))
            return 8192;
        if (lower.Contains("qwen-2.5") || lower.Contains("qwen"))
            return 32768;

        return 128000; // Default fallback
    }

    /// <summary>
    /// Sends a fixed status question to the AIS endpoint only to read the quota it reports; the
    /// reply text and error string are discarded.
    /// </summary>
    private async Task FetchInitialAisTokenUsageAsync()
    {
        try
        {
            var payload = new JsonRpcRequest
            {
                id = 1001,
                Params = new JsonRpcParams
                {
                    message = "Check status",
                    parameters = null
                }
            };

            // The five-second limit keeps a slow or absent server from holding up startup; the
            // resulting cancellation lands in the catch below.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Uses whatever ID token is present, which is null when nobody is signed in.
            var (_, usage, _) = await _aiAgentService.GenerateAisChatContentAsync(AisChatBaseUrl, payload, OAuthIdToken, cts.Token);
            
            // A meter appears only with a positive total. Available comes from the server, or else
            // total minus used. Example: used 2500, total 10000, no available field gives 25.0
            // percent and 7,500 remaining.
            if (usage != null && usage.used != null && usage.total != null && usage.total > 0)
            {
                int used = usage.used.Value;
                int total = usage.total.Value;
                int avail = usage.available ?? (total - used);

                var percent = ((double)used) / total * 100.0;
                LastTokenUsageText = $"토큰 사용: {used:N0} / {total:N0} | 잔여: {avail:N0}";
                LastTokenUsagePercent = percent;
            }
        }
        catch (Exception)
        {
            // Silently continue if the AIS server is unreachable during initial boot
        }
    }

    /// <summary>
    /// Interactive sign-in. Without a client ID it opens settings and stops before any network
    /// call.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(OAuthClientId))
        {
            ErrorMessage = "설정에서 Google OAuth Client ID를 먼저 입력해주세요.";
            IsSettingsOpen = true;
            return;
        }

        IsLoggingIn = true;
        ErrorMessage = null;

        try
        {
            // The callback routes a string from the auth service into ErrorMessage while the
            // sign-in is pending. The next line then replaces it with the final error, or with
            // null on success.
            var (tokens, userInfo, error) = await _authService.LoginAsync(OAuthClientId, address => ErrorMessage = address);
            ErrorMessage = error;
            if (error != null) return;

            if (tokens != null)
            {
                OAuthAccessToken = tokens.access_token;
                OAuthIdToken = tokens.id_token;
                // A missing refresh token is stored as empty, which disables silent refresh until
                // the next login. No expiry is recorded here, so EnsureAccessTokenFreshAsync
                // compares against whatever expiry was saved before, the MinValue default in a
                // fresh session.
                OAuthRefreshToken = tokens.refresh_token ?? string.Empty;

                if (userInfo != null)
                {
                    UserEmail = userInfo.email;
                    UserName = userInfo.name;
                    UserPicture = userInfo.picture;
                }

                // Auto-save config
                _parent.SaveAppConfigCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "로그인 실패: " + ex.Message;
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    /// <summary>
    /// Same flow as LoginAsync, but the tokens and profile come from local credentials the auth
    /// service loads, so no client ID is required.
    /// </summary>
    [RelayCommand]
    private async Task LoginWithLocalCredentialsAsync()
    {
        IsLoggingIn = true;
        ErrorMessage = null;

        try
        {
            var (tokens, userInfo, error) = await _authService.TryLoadLocalGcloudCredentialsAsync();
            if (error != null)
            {
                ErrorMessage = "로컬 자격증명 로그인 실패: " + error;
                return;
            }

            if (tokens != null)
            {
                OAuthAccessToken = tokens.access_token;
                OAuthIdToken = tokens.id_token;
                OAuthRefreshToken = tokens.refresh_token ?? string.Empty;

                if (userInfo != null)
                {
                    UserEmail = userInfo.email;
                    UserName = userInfo.name;
                    UserPicture = userInfo.picture;
                }

                // Auto-save config
                _parent.SaveAppConfigCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "로컬 자격증명 로그인 실패: " + ex.Message;
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    /// <summary>
    /// Forwards cancellation to the auth service that runs the pending sign-in.
    /// </summary>
    [RelayCommand]
    private void CancelLogin()
    {
        _authService.CancelLogin();
    }

    /// <summary>
    /// Clears tokens and profile and saves, so the next start has no refresh token to restore from.
    /// IsLoggedIn turns false through UserEmail.
    /// </summary>
    [RelayCommand]
    private void Logout()
    {
        OAuthAccessToken = null;
        OAuthIdToken = null;
        OAuthRefreshToken = string.Empty;
        UserEmail = null;
        UserName = null;
        UserPicture = null;
        ErrorMessage = null;
        _parent.SaveAppConfigCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleSettings()
    {
        // Opening settings here also closes the script panel, through OnIsSettingsOpenChanged.
        IsSettingsOpen = !IsSettingsOpen;
    }

    [RelayCommand]
    private void ClearChat()
    {
        // The replacement notice becomes the first history entry of the next request.
        ChatMessages.Clear();
        ChatMessages.Add(new ChatMessage
        {
            Sender = "AI",
            IsUser = false,
            Message = "대화 기록이 초기화되었습니다. 파라미터나 비행 상태에 대해 궁금한 점을 질문해 주세요.",
            Timestamp = DateTime.Now
        });
    }

    /// <summary>
    /// Depends only on UserEmail, so a session with tokens but no profile fails the access-token
    /// test in the send precheck.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(UserEmail);

    /// <summary>
    /// The usage row shows whenever a text exists, even at 0 percent.
    /// </summary>
    public bool HasLastTokenUsage => !string.IsNullOrEmpty(LastTokenUsageText);

    /// <summary>
    /// Default mode reads the environment variable on every call; an unset variable becomes an
    /// empty string, which the send precheck rejects.
    /// </summary>
    private string ResolveOpenRouterKey()
    {
        return UseDefaultOpenRouter
            ? (System.Environment.GetEnvironmentVariable(OpenRouterKeyEnvVar) ?? string.Empty)
            : (OpenRouterApiKey ?? string.Empty);
    }

    /// <summary>
    /// Main send path. It validates credentials, posts the user bubble, builds prompt and history,
    /// and calls the provider named by AiProvider. It runs at most one hidden follow-up for
    /// [REQUEST:] tags, then acts on [COMMAND:] tags and shows the remaining text. Empty input, or
    /// a send already running, returns without touching the input box.
    /// </summary>
    [RelayCommand]
    private async Task SendChatMessageAsync()
    {
        var msg = ChatInputText.Trim();
        if (string.IsNullOrEmpty(msg) || IsGenerating) return;

        // Google, AIS Server and any other non-OpenRouter provider go through this test: either
        // the provider's key or a signed-in access token is enough.
        if (AiProvider != "OpenRouter")
        {
            // Groq's own key is the key that counts for Groq; ApiKey is the Gemini key.
            var hasKey = !string.IsNullOrWhiteSpace(AiProvider == "Groq" ? GroqApiKey : ApiKey);
            var canUseAccessToken = IsLoggedIn && !string.IsNullOrEmpty(OAuthAccessToken);
            if (!hasKey && !canUseAccessToken)
            {
                ErrorMessage = "질문하기 전에 먼저 구글 계정으로 로그인하거나 설정에서 API Key를 입력해 주세요.";
                return;
            }
            // Only access-token users refresh before sending; a user with a key alone skips the
            // refresh.
            if (canUseAccessToken && !await EnsureAccessTokenFreshAsync())
            {
                ErrorMessage = "인증 토큰 갱신에 실패했습니다. 다시 로그인해 주세요.";
                return;
            }
        }
        else
        {
            // OpenRouter needs no sign-in, only a key that resolves; in default mode the message
            // names the environment variable to set.
            if (string.IsNullOrWhiteSpace(ResolveOpenRouterKey()))
            {
                ErrorMessage = UseDefaultOpenRouter
                    ? $"기본 OpenRouter 키가 설정되어 있지 않습니다. 환경 변수 {OpenRouterKeyEnvVar}를 설정하거나, 설정에서 직접 API Key를 입력해 주세요."
                    : "질문하기 전에 OpenRouter API Key를 설정에 입력해 주세요.";
                return;
            }
        }

        // Input, error line and settings panel are reset only after validation passes, so a
        // rejected send keeps the typed text.
        ChatInputText = string.Empty;
        ErrorMessage = null;
        IsSettingsOpen = false;

        // Snapshot before clearing: the pasted list is emptied right away, while its images still
        // go with this request and this bubble.
        var inputImages = PastedImages.ToList();
        ClearPastedImages();

        var userMsg = new ChatMessage
        {
            Sender = "User",
            IsUser = true,
            Message = msg,
            Timestamp = DateTime.Now
        };
        // All images go into ImageSources; ImageSource holds only the first, for views that show a
        // single thumbnail.
        foreach (var img in inputImages)
        {
            userMsg.ImageSources.Add(img.ImageSource);
        }
        if (inputImages.Count > 0)
        {
            userMsg.ImageSource = inputImages[0].ImageSource;
        }
        ChatMessages.Add(userMsg);

        // A fresh source per send; the finally block disposes it and StopGeneration cancels it.
        _cts = new CancellationTokenSource();
        IsGenerating = true;

        try
        {
            // The prompt is rebuilt for every send, so telemetry and the query-based parameter
            // filter reflect this question.
            var systemPrompt = BuildSystemPrompt(msg);
            var history = new List<ContentItem>();

            // Takes up to ten messages before the one just added. Example: with 15 messages,
            // Skip(4).Take(10) gives indices 4 to 13 and leaves out index 14, the new question;
            // with 5 messages it takes the first 4. The greeting counts as a "model" turn.
            var historyMessages = ChatMessages.Skip(Math.Max(0, ChatMessages.Count - 11)).Take(Math.Min(10, ChatMessages.Count - 1)).ToList();
            foreach (var hMsg in historyMessages)
            {
                history.Add(new ContentItem
                {
                    role = hMsg.IsUser ? "user" : "model",
                    parts = new List<PartItem> { new PartItem { text = hMsg.Message } }
                });
            }

            // The current question is appended on its own so its images travel as inline PNG
            // parts; history entries carry text only.
            var currentParts = new List<PartItem> { new PartItem { text = msg } };
            foreach (var pasted in inputImages)
            {
                currentParts.Add(new PartItem
                {
                    inlineData = new InlineDataItem
                    {
                        mimeType = "image/png",
                        data = pasted.Base64
                    }
                });
            }
            history.Add(new ContentItem
            {
                role = "user",
                parts = currentParts
            });

            // Each branch fills these three from the service's (reply, usage, error) tuple.
            string? reply;
            UsageMetadataItem usage;
            string? error;

            // AIS Server gets no system prompt or history, only the question and a list of
            // relevant parameters with descriptions.
            if (AiProvider == "AIS Server")
            {
                var aisParams = new List<CustomParamItem>();
                if (_parent.Parameters.Count > 0)
                {
                    // Query words are split on spaces, underscores and punctuation, uppercased,
                    // and kept when at least two characters long. Example: "BATT_MONITOR 확인?"
                    // gives BATT, MONITOR and 확인, and any parameter name containing one of them
                    // matches.
                    var words = msg.Split(new[] { ' ', '_', ',', '.', '?', '!', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => w.ToUpperInvariant())
                        .Where(w => w.Length >= 2)
                        .ToList();

                    int paramCount = 0;
                    // Walks the dictionary in its own order and stops after 30 matches.
                    foreach (var kvp in _parent.Parameters)
                    {
                        bool matches = false;
                        string pName = kvp.Key.ToUpperInvariant();

                        if (words.Count > 0)
                        {
                            foreach (var w in words)
                            {
                                if (pName.Contains(w))
                                {
                                    matches = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A question with no usable words falls back to names starting with
                            // BATT_, RTL_, WPNAV_ or FENCE_.
                            matches = pName.StartsWith("BATT_") || pName.StartsWith("RTL_") || pName.StartsWith("WPNAV_") || pName.StartsWith("FENCE_");
                        }

                        if (matches)
                        {
                            var desc = string.Empty;
                            // Descriptions come from the grid, matched by full path ignoring case;
                            // no match leaves an empty string.
                            var gridParam = _parent.GridParameters.FirstOrDefault(p => p.FullPath.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));
                            if (gridParam != null && !string.IsNullOrEmpty(gridParam.Description))
                            {
                                desc = gridParam.Description;
                            }

                            // Values are formatted with the invariant culture, so the decimal
                            // separator is always a dot whatever the system locale.
                            aisParams.Add(new CustomParamItem
                            {
                                name = kvp.Key,
                                currentValue = kvp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                description = desc
                            });

                            paramCount++;
                            if (paramCount >= 30) break;
                        }
                    }

                    // If nothing matched, the first 15 parameters go instead, so the server still
                    // gets some context.
                    if (aisParams.Count == 0)
                    {
                        foreach (var kvp in _parent.Parameters.Take(15))
                        {
                            var desc = string.Empty;
                            var gridParam = _parent.GridParameters.FirstOrDefault(p => p.FullPath.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));
                            if (gridParam != null && !string.IsNullOrEmpty(gridParam.Description))
                            {
                                desc = gridParam.Description;
                            }

                            aisParams.Add(new CustomParamItem
                            {
                                name = kvp.Key,
                                currentValue = kvp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                description = desc
                            });
                        }
                    }
                }

                // The request id is the same fixed 1001 the startup usage probe sends.
                var aisPayload = new JsonRpcRequest
                {
                    id = 1001,
                    Params = new JsonRpcParams
                    {
                        message = msg,
                        parameters = aisParams
                    }
                };

                // Authenticated with the ID token, not the access token or a key.
                var aisResult = await _aiAgentService.GenerateAisChatContentAsync(
                    AisChatBaseUrl, aisPayload, OAuthIdToken, _cts.Token);
                reply = aisResult.Item1;
                usage = aisResult.Item2;
                error = aisResult.Item3;
            }
            else if (AiProvider == "Groq")
            {
                var currentGroqKey = GroqApiKey;
                var currentGroqModelId = string.IsNullOrWhiteSpace(GroqModelId) ? "llama-3.3-70b-versatile" : GroqModelId;
                
                var result = await _aiAgentService.GenerateGroqContentAsync(
                    currentGroqModelId,
                    currentGroqKey,
                    systemPrompt,
                    history,
                    _cts.Token);
                reply = result.Item1;
                usage = result.Item2;
                error = result.Item3;
            }
            else if (AiProvider == "OpenRouter")
            {
                var currentOpenRouterKey = ResolveOpenRouterKey();
                // In default mode the model picker is ignored and the fixed id is sent.
                var currentOpenRouterModelId = UseDefaultOpenRouter ? "openrouter/free" : OpenRouterModelId;

                var result = await _aiAgentService.GenerateOpenRouterContentAsync(
                    currentOpenRouterModelId,
                    currentOpenRouterKey,
                    systemPrompt,
                    history,
                    _cts.Token);
                reply = result.Item1;
                usage = result.Item2;
                error = result.Item3;
            }
            else
            {
                // Google-style branch for every provider not matched above; it passes both the
                // access token and ApiKey, along with the thinking level.
                var result = await _aiAgentService.GenerateContentAsync(
                    GcpModelId,
                    OAuthAccessToken,
                    ApiKey,
                    systemPrompt,
                    history,
                    ThinkingLevel,
                    _cts.Token);
                reply = result.Item1;
                usage = result.Item2;
                error = result.Item3;
            }
            // An error takes priority: the reply is dropped and no command tags run.
            if (error != null)
            {
                ErrorMessage = error;
                
                // If 401 Unauthorized, refresh the token
                if (error.Contains("401") || error.Contains("unauthorized") || error.Contains("authenticated"))
                {
                    // Any error text containing "401", "unauthorized" or "authenticated" (the last
                    // two compared case-sensitively) leads to one refresh attempt. The question is
                    // not resent; the message asks the user to try again.
                    ErrorMessage = "인증 토큰 갱신을 시도합니다...";
                    var (newTokens, refreshError) = await _authService.RefreshTokenAsync(OAuthClientId, OAuthRefreshToken);
                    if (refreshError == null && newTokens != null)
                    {
                        OAuthAccessToken = newTokens.access_token;
                        OAuthIdToken = newTokens.id_token;
                        if (!string.IsNullOrEmpty(newTokens.refresh_token))
                            OAuthRefreshToken = newTokens.refresh_token;
                        RecordTokenExpiry(newTokens);
                        ErrorMessage = "토큰이 갱신되었습니다. 다시 시도해 주세요.";
                    }
                    else
                    {
                        ErrorMessage = "토큰 갱신 실패. 다시 로그인해 주세요: " + refreshError;
                    }
                }
            }
            else if (reply != null)
            {
                // 1. Check for Request tags ([REQUEST: ...]) and process them
                if (reply.Contains("[REQUEST:"))
                {
                    // A request cancelled by now skips the follow-up; the first reply, tags and
                    // all, then goes on to command parsing.
                    if (!_cts.Token.IsCancellationRequested)
                    {
                        // Item1 is the text to feed back and may be null; Item2 holds base64 map
                        // captures and may also be null.
                        var new_requests = await ProcessRequestTagsAsync(reply);
                        var requestPrompt = new_requests.Item1;
                        var requestImages = new_requests.Item2;

                        // The follow-up runs only when a tag produced something; otherwise the
                        // first reply is shown as it is.
                        if (requestPrompt != null || (requestImages != null && requestImages.Count > 0))
                        {
                            // Hidden loop: Append AI's intercepted response and feedback
                            history.Add(new ContentItem
                            {
                                role = "model",
                                parts = new List<PartItem> { new PartItem { text = reply } }
                            });

                            // The model's tag reply stays in history as a model turn ahead of the
                            // data, which goes back as a user turn, so the model sees its own
                            // request followed by the answer.
                            var feedbackParts = new List<PartItem>();
                            if (requestPrompt != null)
                            {
                                feedbackParts.Add(new PartItem { text = requestPrompt });
                            }

                            if (requestImages != null)
                            {
                                foreach (var img in requestImages)
                                {
                                    feedbackParts.Add(new PartItem
                                    {
                                        inlineData = new InlineDataItem
                                        {
                                            mimeType = "image/png",
                                            data = img
                                        }
                                    });
                                }
                            }

                            // The fetched data is sent as a user turn, with any capture attached
                            // as an inline PNG part.
                            history.Add(new ContentItem
                            {
                                role = "user",
                                parts = feedbackParts
                            });

                            // Re-call the AI provider with updated context (silent)
                            string? nextReply;
                            UsageMetadataItem nextUsage;
                            string? nextErr;
                            // Same provider switch as the first call, now with the longer history.
                            // Only one follow-up is made; request tags in its answer are not
                            // processed again.
                            if (AiProvider == "AIS Server")
                            {
                                // The AIS server keeps no history, so the follow-up asks the question
                                // again together with the requested data.
                                var result = await _aiAgentService.GenerateAisChatContentAsync(
                                    AisChatBaseUrl,
                                    new JsonRpcRequest { Params = new JsonRpcParams { message = msg + "\n\n" + requestPrompt } },
                                    OAuthIdToken, _cts.Token);
                                nextReply = result.Item1;
                                nextUsage = result.Item2;
                                nextErr = result.Item3;
                            }
                            else if (AiProvider == "Groq")
                            {
                                var currentGroqKey = GroqApiKey;
                                var currentGroqModelId = string.IsNullOrWhiteSpace(GroqModelId) ? "llama-3.3-70b-versatile" : GroqModelId;
                                var result = await _aiAgentService.GenerateGroqContentAsync(
                                    currentGroqModelId,
                                    currentGroqKey,
                                    systemPrompt,
                                    history,
                                    _cts.Token);
                                nextReply = result.Item1;
                                nextUsage = result.Item2;
                                nextErr = result.Item3;
                            }
                            else if (AiProvider == "OpenRouter")
                            {
                                var currentOpenRouterKey = ResolveOpenRouterKey();
                                var currentOpenRouterModelId = UseDefaultOpenRouter ? "openrouter/free" : OpenRouterModelId;
                                var result = await _aiAgentService.GenerateOpenRouterContentAsync(
                                    currentOpenRouterModelId,
                                    currentOpenRouterKey,
                                    systemPrompt,
                                    history,
                                    _cts.Token);
                                nextReply = result.Item1;
                                nextUsage = result.Item2;
                                nextErr = result.Item3;
                            }
                            else
                            {
                                var result = await _aiAgentService.GenerateContentAsync(
                                    GcpModelId,
                                    OAuthAccessToken,
                                    ApiKey,
                                    systemPrompt,
                                    history,
                                    ThinkingLevel,
                                    _cts.Token);
                                nextReply = result.Item1;
                                nextUsage = result.Item2;
                                nextErr = result.Item3;
                            }

                            // A follow-up error is shown and, because ErrorMessage is now
                            // non-null, also suppresses the reply bubble below.
                            if (nextErr != null) ErrorMessage = nextErr;
                            else if (nextReply != null)
                            {
                                reply = nextReply;
                                // Usage is summed into the first call's object so the meter covers
                                // both calls. Example: 1200 and 300 prompt tokens show as 1500.
                                if (usage != null && nextUsage != null)
                                {
                                    usage.promptTokenCount += nextUsage.promptTokenCount;
                                    usage.candidatesTokenCount += nextUsage.candidatesTokenCount;
                                    usage.totalTokenCount += nextUsage.totalTokenCount;
                                }
                                else if (nextUsage != null) usage = nextUsage;
                            }
                        }
                    }
                }

                // ErrorMessage was cleared before the request, so here it is non-null only when
                // the follow-up failed.
                if (ErrorMessage == null)
                {
                    // 2. Process System Commands ([COMMAND: ...]) and get clean text
                    var cleanReply = await ParseAndExecuteSystemCommandsAsync(reply);

                    // The message holds the text left once command tags are removed; each tag has
                    // already been refused or handed on for execution by then.
                    var aiMsg = new ChatMessage
                    {
                        Sender = "AI",
                        IsUser = false,
                        Message = cleanReply,
                        Timestamp = DateTime.Now
                    };

                    if (usage != null)
                    {
                        // Quota-style usage (used and total) wins when present; otherwise the
                        // percentage is total tokens over the model's context limit.
                        if (usage.used != null && usage.total != null && usage.total > 0)
                        {
                            int used = usage.used.Value;
                            int total = usage.total.Value;
                            int avail = usage.available ?? (total - used);

                            var percent = ((double)used) / total * 100.0;
                            LastTokenUsageText = $"토큰 사용: {used:N0} / {total:N0} | 잔여: {avail:N0}";
                            LastTokenUsagePercent = percent;
                        }
                        else if (AiProvider != "Google")
                        {
                            // Google calls without a quota leave the meter as it is, because the
                            // background AIS probe below updates it instead.
                            var activeModelId = AiProvider == "Groq" 
                                ? (string.IsNullOrWhiteSpace(GroqModelId) ? "llama-3.3-70b-versatile" : GroqModelId)
                                : (AiProvider == "OpenRouter" 
                                    ? (UseDefaultOpenRouter ? "openrouter/free" : OpenRouterModelId)
                                    : GcpModelId);
                            
                            // Example: 3200 total tokens on "llama-3.3-70b-versatile" against a
                            // 128000 limit gives 2.5 percent.
                            int contextLimit = GetModelContextLimit(activeModelId);
                            var percent = ((double)usage.totalTokenCount) / contextLimit * 100.0;
                            LastTokenUsageText = $"Tokens: In {usage.promptTokenCount} | Out {usage.candidatesTokenCount} | Total {usage.totalTokenCount} / {contextLimit}";
                            LastTokenUsagePercent = percent;
                        }
                    }

                    // The bubble is added after the meter update.
                    ChatMessages.Add(aiMsg);
                    
                    if (AiProvider == "Google")
                    {
                        // Fire-and-forget: the quota probe runs on a pool thread and is not
                        // awaited, so the send finishes without waiting for it.
                        _ = Task.Run(async () => { await FetchInitialAisTokenUsageAsync(); });
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Raised through the token passed to the service calls when StopGeneration cancels.
            ErrorMessage = "요청이 중단되었습니다.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "오류 발생: " + ex.Message;
        }
        finally
        {
            // Always reached, so IsGenerating clears and the source is released even after errors
            // or cancellation.
            IsGenerating = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Cancels the current send. The send's finally block may dispose the source at the same
    /// moment, which is why ObjectDisposedException is swallowed.
    /// </summary>
    [RelayCommand]
    private void StopGeneration()
    {
        if (IsGenerating && _cts != null)
        {
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    [RelayCommand]
    public async Task CaptureMapImageAsync()
    {
        // The capture delegate comes from the parent; null means there is no map to capture.
        if (_parent.RequestMapCaptureBase64 == null)
        {
            ErrorMessage = "지도를 캡처할 수 없습니다 (지도가 로드되지 않았습니다).";
            return;
        }

        ErrorMessage = null;

        try
        {
            var base64 = await _parent.RequestMapCaptureBase64();
            if (string.IsNullOrEmpty(base64))
            {
                ErrorMessage = "지도 이미지 캡처에 실패했습니다.";
                return;
            }

            // The base64 is decoded once for the preview bitmap and kept as it is for sending; bad
            // data or an unreadable image ends in the catch below.
            using var ms = new System.IO.MemoryStream(Convert.FromBase64String(base64));
            var bitmap = new Avalonia.Media.Imaging.Bitmap(ms);
            AddPastedImage(bitmap, base64);
        }
        catch (Exception ex)
        {
            ErrorMessage = "지도 캡처 오류: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the system prompt from a fixed instruction block (tag syntax, command list, examples)
    /// plus, when SendContext is on, a snapshot of live GCS state. userQuery only drives the
    /// parameter filter at the end.
    /// </summary>
    private string BuildSystemPrompt(string userQuery)
    {
        // The command names listed here have to match the strings ExecuteCommandContentAsync and
        // RequiresConfirmation test for; a tag with no handler is stripped from the reply and
        // otherwise ignored.
        var prompt = @"You are an expert AI assistant integrated into GcsX, an ArduPilot Ground Control Station (GCS) Parameter tool written in C# and Avalonia UI.
Help the user configure ArduPilot parameters, analyze telemetry data, recommend optimal settings, and diagnose potential flight safety issues.
Keep your responses friendly, concise, and structured. Always respond in the user's preferred language (mainly Korean/한국어).

--- ARDUPILOT PARAMETER KNOWLEDGE ---
ArduPilot has specific naming conventions for parameters. Follow these rules:
- EKF3 parameters start with `EK3_` (never `EKx_` or `EKF_`). E.g., `EK3_ENABLE`, `EK3_GPS_TYPE`, `EK3_SRC1_POSXY`.
- Moving Base RTK Setup uses GPS parameters: `GPS_TYPE` (or `GPS1_TYPE` in ArduPilot 4.6+, 17=MovingBase, 18=Rover), `GPS_TYPE2` (or `GPS2_TYPE` in 4.6+), `GPS_DRV_OPTIONS`.
- Battery configurations: `BATT_MONITOR`, `BATT_CAPACITY`, `BATT_AMP_PERVLT`, `BATT_VOLT_PIN`.
- Waypoint / RTL parameters: `WPNAV_SPEED`, `RTL_ALT`, `RTL_LOIT_TIME`.
If you are unsure of the exact parameter name, request a fuzzy list by sending a prefix/partial search tag, such as `[REQUEST: PARAM EK3_]` or `[REQUEST: PARAM GPS]`. The GCS will return a list of matching parameters so you can choose the correct one.

--- DATA REQUEST POWERS ---
If you need specific data to answer the user's query that is not provided in the GCS context, you can request it by including request tags in your response. The GCS will intercept the tag, fetch the data, and send it back to you silently.
Available requests:
- `[REQUEST: PARAM <param_name_1> <param_name_2> ...]`: Request values of specific parameters. E.g., `[REQUEST: PARAM BATT_MONITOR BATT_CAPACITY]`. You can specify multiple parameters separated by space.
- `[REQUEST: MAP_CAPTURE]`: Request a screenshot of the current GCS map for spatial/path analysis. E.g., `[REQUEST: MAP_CAPTURE]`.
If you output a request tag, do NOT write any other conversational text for the user, as your response will be intercepted and not shown to the user. Simply output the tag.

--- SYSTEM COMMAND POWERS ---
You have the capability to execute actions on the GCS. To execute a command, simply append the command tag in your response. The GCS will intercept the tag, execute it, and hide it from the user.
Available commands:
- `[COMMAND: CONNECT]`: Connects to the drone using current settings.
- `[COMMAND: DISCONNECT]`: Disconnects from the drone.
- `[COMMAND: REBOOT]`: Reboots the drone autopilot.
- `[COMMAND: SET_CONNECTION_TYPE <type>]`: Changes connection type. Types: 'Serial (COM)', 'TCP Network', 'UDP Network'.
- `[COMMAND: SET_UDP_HOST <host>]`: Sets UDP host IP.
- `[COMMAND: SET_UDP_PORT <port>]`: Sets UDP port.
- `[COMMAND: SET_TCP_HOST <host>]`: Sets TCP host IP.
- `[COMMAND: SET_TCP_PORT <port>]`: Sets TCP port.
- `[COMMAND: SET_PARAM <name> <value>]`: Changes a parameter on the drone directly. E.g., `[COMMAND: SET_PARAM BATT_MONITOR 4]`.
- `[COMMAND: SELECT_PARAM <name>]`: Selects/highlights a parameter in the tree and grid. E.g., `[COMMAND: SELECT_PARAM BATT_MONITOR]`.
- `[COMMAND: READ_ALL]`: Reads/downloads all parameters from the drone.
- `[COMMAND: WRITE_ALL]`: Writes all modified parameters to the drone.
- `[COMMAND: OPEN_FLIGHT_VIEW]`: Opens the Flight/Telemetry view.
- `[COMMAND: OPEN_PLAN_VIEW]`: Opens the Plan/Mission view.
- `[COMMAND: OPEN_PARAMETER_VIEW]`: Opens the Parameter configuration view.
- `[COMMAND: OPEN_FIRMWARE_VIEW]`: Opens the firmware upload panel on the right.
- `[COMMAND: OPEN_SETUP_VIEW <section>]`: Opens a specific configuration/calibration card in the Setup panel. Sections: 'FrameType', 'AccelCalib', 'Compass', 'RadioCalib', 'EscCalib', 'FlightModes', 'Failsafe', 'HardwareId', 'GeoFence', 'PidTuning', 'MotorTest', 'Battery', 'ServoOutput'.
- `[COMMAND: OPEN_LOG_DOWNLOADER]`: Opens the DataFlash log downloader window.
- `[COMMAND: SAVE_PARAMETERS_TO_FILE]`: Opens the file save dialog to backup parameters to a file.
- `[COMMAND: LOAD_PARAMETERS_FROM_FILE]`: Opens the file open dialog to load parameters from a file.
- `[COMMAND: APPLY_ALL_FILE_VALUES]`: Applies all loaded file values to parameters (matching the file column comparison).
- `[COMMAND: SELECT_FIRMWARE_FILE]`: Opens the file dialog to pick an .apj firmware file.
- `[COMMAND: FLASH_FIRMWARE]`: Starts the firmware upload (flashing) process.
- `[COMMAND: OPEN_CONNECTION_VIEW]`: Opens/expands the Connection (CONN) panel on the left.
- `[COMMAND: CLOSE_CONNECTION_VIEW]`: Closes/collapses the Connection (CONN) panel on the left.
- `[COMMAND: OPEN_WORKSPACE_VIEW]`: Opens/expands the Workspace (WORK) panel on the left.
- `[COMMAND: CLOSE_WORKSPACE_VIEW]`: Closes/collapses the Workspace (WORK) panel on the left.
- `[COMMAND: CLOSE_AI_VIEW]`: Closes/collapses the GCSX AI assistant panel itself.
- `[COMMAND: MAP_ZOOM_IN]`: Zooms in the map.
- `[COMMAND: MAP_ZOOM_OUT]`: Zooms out the map.
- `[COMMAND: MAP_ZOOM <level>]`: Set the map zoom to a specific level (0-20). E.g., `[COMMAND: MAP_ZOOM 15]`.
- `[COMMAND: MAP_CENTER <lat> <lon> [zoom]]`: Centers the map on the given latitude and longitude coordinates, with an optional zoom level (0-20). E.g., `[COMMAND: MAP_CENTER 37.5665 126.9780 15]`.
- `[COMMAND: MAP_CENTER_DRONE]`: Centers the map on the drone's current position.
- `[COMMAND: MAP_SET_PROVIDER <provider>]`: Sets the map tile provider. Providers: 'Google', 'OSM', 'OSM_HOT', 'VWorld', 'Esri', 'CartoDB_Dark', 'CartoDB_Light', 'CartoDB_Voyager', 'USGS_Topo'.
- `[COMMAND: MAP_SET_LAYER <layer>]`: Sets the map layer type. Layers: 'Street', 'Satellite', 'Hybrid'.
- `[COMMAND: SEND_MAVLINK <cmd_id> [p1] [p2] [p3] [p4] [p5] [p6] [p7]]`: Sends a MAVLink COMMAND_LONG packet. E.g., `[COMMAND: SEND_MAVLINK 400 1]`.
- `[COMMAND: ARM]`: Arms the drone motors.
- `[COMMAND: DISARM]`: Disarms the drone motors.
- `[COMMAND: TAKEOFF <altitude>]`: Commands takeoff to the specified altitude in meters. E.g., `[COMMAND: TAKEOFF 10]`.
- `[COMMAND: LAND]`: Commands landing at current position.
- `[COMMAND: RTL]`: Returns to the launch/home position.
- `[COMMAND: SET_MODE <mode_name>]`: Changes the drone flight mode (e.g. LOITER, GUIDED, RTL, LAND, STABILIZE). E.g., `[COMMAND: SET_MODE GUIDED]`.
- `[COMMAND: MOVE_TO <lat> <lon> [alt]]`: Fly the drone to the specified latitude and longitude (and optional relative altitude in meters) in GUIDED mode. E.g., `[COMMAND: MOVE_TO 36.0311297 126.9502457 3]`.
- `[COMMAND: SET_SPEED <speed>]`: Changes the drone groundspeed in meters per second. E.g., `[COMMAND: SET_SPEED 5]`.
- `[COMMAND: CLEAR_WAYPOINTS]`: Clears all waypoints in the current mission plan.
- `[COMMAND: ADD_WAYPOINT <lat> <lon> [alt]]`: Adds a waypoint at the specified coordinates and optional altitude (defaults to 50.0m). E.g., `[COMMAND: ADD_WAYPOINT 37.5665 126.9780 100]`.
- `[COMMAND: UPLOAD_WAYPOINTS]`: Uploads the current waypoint list to the drone autopilot.
- `[COMMAND: DOWNLOAD_WAYPOINTS]`: Downloads the waypoint list from the drone autopilot.

Examples:
- User: '연결해줘'
  Reply: '네, 드론 연결을 시도하겠습니다. [COMMAND: CONNECT]'
- User: 'UDP 14550 포트로 연결해줘'
  Reply: '네, UDP 연결 설정을 127.0.0.1:14550으로 변경하고 연결을 진행합니다. [COMMAND: SET_CONNECTION_TYPE UDP Network] [COMMAND: SET_UDP_HOST 127.0.0.1] [COMMAND: SET_UDP_PORT 14550] [COMMAND: CONNECT]'
- User: '드론 재시작해줘'
  Reply: '네, 기체를 재부팅합니다. [COMMAND: REBOOT]'
- User: 'BATT_MONITOR를 4로 바꿔줘'
  Reply: '네, 배터리 모니터 설정을 위해 BATT_MONITOR 파라미터 값을 4로 변경합니다. [COMMAND: SET_PARAM BATT_MONITOR 4]'
- User: 'BATT_MONITOR 값 선택해서 보여줘'
  Reply: '네, BATT_MONITOR 파라미터를 선택해서 보여드리겠습니다. [COMMAND: SELECT_PARAM BATT_MONITOR]'
- User: '모든 파라미터 다시 읽어줘'
  Reply: '네, 드론으로부터 모든 파라미터를 다시 읽어옵니다. [COMMAND: READ_ALL]'
- User: '수정한 파라미터 전부 다 적용해줘'
  Reply: '네, 수정한 파라미터들을 모두 기체에 반영합니다. [COMMAND: WRITE_ALL]'
- User: '펌웨어 업로드 화면 보여줘'
  Reply: '네, 펌웨어 업로드 화면을 열어드리겠습니다. [COMMAND: OPEN_FIRMWARE_VIEW]'
- User: '펌웨어 파일 선택해줘'
  Reply: '네, 업로드할 펌웨어 파일(.apj)을 선택할 수 있도록 파일 탐색기를 열겠습니다. [COMMAND: SELECT_FIRMWARE_FILE]'
- User: '펌웨어 업로드 시작해줘'
  Reply: '네, 선택한 COM 포트로 펌웨어 플래싱을 시작합니다. [COMMAND: FLASH_FIRMWARE]'
- User: '커넥션 탭 열어줘'
  Reply: '네, 커넥션 탭을 열어드리겠습니다. [COMMAND: OPEN_CONNECTION_VIEW]'
- User: '커넥션탭 닫고 워크열어줘'
  Reply: '네, 커넥션 탭을 닫고 워크스페이스 탭을 열겠습니다. [COMMAND: CLOSE_CONNECTION_VIEW] [COMMAND: OPEN_WORKSPACE_VIEW]'
- User: 'AI 패널 꺼줘'
  Reply: '네, GCSX AI 패널을 닫습니다. [COMMAND: CLOSE_AI_VIEW]'
- User: '지도 확대해줘'
  Reply: '네, 지도를 확대하겠습니다. [COMMAND: MAP_ZOOM_IN]'
- User: '지도 축소해줘'
  Reply: '네, 지도를 축소하겠습니다. [COMMAND: MAP_ZOOM_OUT]'
- User: '독도로 지도 이동해줘'
  Reply: '네, 독도(위도 37.2429, 경도 131.8688)로 지도를 이동합니다. [COMMAND: MAP_CENTER 37.2429 131.8688]'
- User: '지도 위성으로 변경해줘'
  Reply: '네, 지도 레이어를 위성 지도로 변경하겠습니다. [COMMAND: MAP_SET_LAYER Satellite]'
- User: '하이브리드 지도로 보여줘'
  Reply: '네, 지도 레이어를 하이브리드로 변경하겠습니다. [COMMAND: MAP_SET_LAYER Hybrid]'
- User: '일반 지도로 돌려놔줘'
  Reply: '네, 일반(Street) 지도로 변경하겠습니다. [COMMAND: MAP_SET_LAYER Street]'
- User: '구글 지도로 설정해줘'
  Reply: '네, 지도 제공처를 구글 지도로 변경합니다. [COMMAND: MAP_SET_PROVIDER Google]'
- User: '시동 걸어주고 10미터 이륙해줘'
  Reply: '네, 기체 시동을 걸고 10미터로 이륙하도록 지시하겠습니다. [COMMAND: ARM] [COMMAND: TAKEOFF 10]'
- User: '착륙해주고 시동 꺼줘'
  Reply: '네, 기체 착륙 및 시동 종료를 지시합니다. [COMMAND: LAND] [COMMAND: DISARM]'
- User: '로이터 모드로 모드 변경해줘'
  Reply: '네, 비행 모드를 LOITER로 변경하겠습니다. [COMMAND: SET_MODE LOITER]'
- User: '원격 강제 복귀 지시해줘'
  Reply: '네, 홈 위치로 복귀(RTL)하도록 지시하겠습니다. [COMMAND: RTL]'
- User: '위도 36.0311297 경도 126.9502457 위치로 3미터 고도로 비행이동해줘'
  Reply: '네, 기체를 위도 36.0311297, 경도 126.9502457 좌표의 3m 고도로 이동하도록 지시하겠습니다. [COMMAND: MOVE_TO 36.0311297 126.9502457 3]'
- User: '이동 속도를 초속 5미터로 설정해줘'
  Reply: '네, 기체의 비행 이동 속도를 5m/s로 설정합니다. [COMMAND: SET_SPEED 5]'
- User: '현재 영역에 웨이포인트 3개 추가해주고 적용해줘'
  Reply: '네, 현재 지도 범위 내에 웨이포인트를 3개 생성하고 기체에 업로드하겠습니다. [COMMAND: CLEAR_WAYPOINTS] [COMMAND: ADD_WAYPOINT 36.0311 126.9502 50] [COMMAND: ADD_WAYPOINT 36.0321 126.9512 50] [COMMAND: ADD_WAYPOINT 36.0331 126.9522 50] [COMMAND: UPLOAD_WAYPOINTS]'

";

        if (SendContext)
        {
            // Context is plain text appended after the instructions and closed by a dashed line.
            prompt += "--- CURRENT GCS CONTEXT ---\n";
            
            // Optional delegate; whatever text it returns is inserted verbatim.
            if (_parent.QueryMapViewportBounds != null)
            {
                var mapCenter = _parent.QueryMapViewportBounds();
                if (!string.IsNullOrEmpty(mapCenter))
                {
                    prompt += mapCenter + "\n";
                }
            }

            prompt += "Connection Status: " + (_parent.IsConnected ? "Connected to Autopilot" : "Disconnected") + "\n";
            prompt += "Current Drone ID: " + _parent.DroneId + "\n";
            prompt += "Selected Firmware File: " + (_parent.Firmware.HasFirmwareFile ? _parent.Firmware.FirmwareFileName : "None Selected") + "\n";
            prompt += "Is Flashing Firmware: " + (_parent.Firmware.IsFlashing ? "YES" : "NO") + "\n";
            // P0 scales by 100, so a FlashProgress of 0.37 prints as 37 percent in the current
            // culture's format.
            prompt += $"Firmware Flashing Progress: {_parent.Firmware.FlashProgress:P0}\n";
            prompt += "Firmware Flashing Status: " + _parent.Firmware.FlashStatusText + "\n";
            
            // Telemetry lines appear only while connected.
            if (_parent.IsConnected)
            {
                prompt += "\nTelemetry Status:\n";
                prompt += "- Flight Mode: " + _parent.FlightMode + "\n";
                prompt += $"- Attitude: Roll={_parent.AttitudeRoll:F2}°, Pitch={_parent.AttitudePitch:F2}°, Yaw={_parent.AttitudeYaw:F2}°\n";
                prompt += $"- Battery Voltage: Volt1={_parent.BatteryVoltage:F2}V, Volt2={_parent.BatteryVoltage2:F2}V\n";
                prompt += $"- Altitude: {_parent.Altitude:F2}m\n";
                prompt += $"- Speed: Airspeed={_parent.Airspeed:F2}m/s, Groundspeed={_parent.Groundspeed:F2}m/s, Climb={_parent.ClimbRate:F2}m/s\n";
                prompt += $"- GPS: GPS1={_parent.Gps1Text}, GPS2={_parent.Gps2Text}\n";
                prompt += $"- Coordinates: Lat={_parent.DroneLatitude:F7}, Lon={_parent.DroneLongitude:F7}\n";
                prompt += $"- RC Channels: 1={_parent.RcCh1}, 2={_parent.RcCh2}, 3={_parent.RcCh3}, 4={_parent.RcCh4}, 5={_parent.RcCh5}, 6={_parent.RcCh6}, 7={_parent.RcCh7}, 8={_parent.RcCh8}, 9={_parent.RcCh9}, 10={_parent.RcCh10}, 11={_parent.RcCh11}, 12={_parent.RcCh12}, 13={_parent.RcCh13}, 14={_parent.RcCh14}, 15={_parent.RcCh15}, 16={_parent.RcCh16}\n";
                prompt += $"- Servo Outputs: 1={_parent.ServoOut1}, 2={_parent.ServoOut2}, 3={_parent.ServoOut3}, 4={_parent.ServoOut4}, 5={_parent.ServoOut5}, 6={_parent.ServoOut6}, 7={_parent.ServoOut7}, 8={_parent.ServoOut8}, 9={_parent.ServoOut9}, 10={_parent.ServoOut10}, 11={_parent.ServoOut11}, 12={_parent.ServoOut12}, 13={_parent.ServoOut13}, 14={_parent.ServoOut14}, 15={_parent.ServoOut15}, 16={_parent.ServoOut16}\n";
            }

            // Only the last 20 status messages are sent.
            if (_parent.MavLinkMessages.Count > 0)
            {
                prompt += "\nRecent MAVLink Status Messages (STATUSTEXT logs):\n";
                var recentLogs = _parent.MavLinkMessages.TakeLast(20).ToList();
                foreach (var log in recentLogs)
                {
                    prompt += $"[{log.Timestamp:HH:mm:ss}] [{log.SeverityText}] {log.Message}\n";
                }
            }

            var selParam = _parent.SelectedGridItem;
            // Only a selected grid item that is a parameter adds this section; units, limits and
            // description appear only when present.
            if (selParam != null && selParam.IsParameter)
            {
                prompt += "\nSelected Parameter:\n";
                prompt += "- Name: " + selParam.FullPath + "\n";
                prompt += $"- Value: {selParam.ValueText} (Original: {selParam.OriginalValueText})\n";
                if (!string.IsNullOrEmpty(selParam.Units))
                {
                    prompt += "- Units: " + selParam.Units + "\n";
                }
                if (_parent.SelectedParamMin.HasValue)
                {
                    prompt += $"- Minimum: {_parent.SelectedParamMin}\n";
                }
                if (_parent.SelectedParamMax.HasValue)
                {
                    prompt += $"- Maximum: {_parent.SelectedParamMax}\n";
                }
                if (!string.IsNullOrEmpty(selParam.Description))
                {
                    prompt += "- Description: " + selParam.Description + "\n";
                }
            }

            if (_parent.ActiveLogAnalysis != null)
            {
                var analysis = _parent.ActiveLogAnalysis;
                prompt += "\n--- ACTIVE DATAFLASH LOG CONTEXT ---\n";
                prompt += "File Name: " + analysis.FileName + "\n";
                prompt += $"Total Log Lines: {analysis.LogRows.Count}\n";
                prompt += "Message Types Found: " + string.Join(", ", analysis.MessageGroups.Select(g => g.Name)) + "\n";
                
                if (analysis.ActiveSeries.Count > 0)
                {
                    prompt += "Active plotted series on the chart:\n";
                    foreach (var series in analysis.ActiveSeries)
                    {
                        prompt += $"- {series.Field.FullName} (Min={series.MinValue}, Max={series.MaxValue}, Data points={series.Field.Values.Count})\n";
                    }
                }

                if (analysis.LogEvents.Count > 0)
                {
                    prompt += "\nLog Events and Errors (First 50):\n";
                    foreach (var ev in analysis.LogEvents.Take(50))
                    {
                        // Log times are seconds from the start. Example: 3725 seconds prints
                        // 01:02:05; the backslashes escape the colons in the TimeSpan format. Only
                        // the first 50 events go in.
                        prompt += $"-[{TimeSpan.FromSeconds(ev.Time):hh\\:mm\\:ss}] {(ev.IsError ? "ERROR: " : "EVENT: ")}{ev.Message}\n";
                    }
                }

                if (analysis.LogModeChanges.Count > 0)
                {
                    prompt += "\nFlight Mode Changes:\n";
                    foreach (var mode in analysis.LogModeChanges)
                    {
                        prompt += $"-[{TimeSpan.FromSeconds(mode.Time):hh\\:mm\\:ss}] MODE: {mode.Mode}\n";
                    }
                }
            }

            // Modified grid rows are capped at 15 lines plus a count. Example: 18 modified rows
            // print 15 and "... and 3 other parameters".
            var modified = _parent.GridParameters.Where(p => p.IsModified).ToList();
            if (modified.Count > 0)
            {
                prompt += "\nModified Parameters (Not yet written to drone):\n";
                foreach (var p in modified.Take(15))
                {
                    prompt += $"- {p.FullPath}: Original={p.OriginalValueText} => Proposed={p.ValueText}\n";
                }
                if (modified.Count > 15) prompt += $"- ... and {modified.Count - 15} other parameters.\n";
            }

            // Same word filter as the AIS branch, but only while connected and without the FENCE_
            // prefix in the fallback; values use their default string form.
            if (_parent.IsConnected && _parent.Parameters.Count > 0)
            {
                prompt += "\nLoaded Parameters (Filtered):\n";
                int count = 0;
                var words = userQuery.Split(new[] { ' ', '_', ',', '.', '?', '!', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => w.ToUpperInvariant())
                    .Where(w => w.Length >= 2)
                    .ToList();

                foreach (var kvp in _parent.Parameters)
                {
                    bool matches = false;
                    string pName = kvp.Key.ToUpperInvariant();

                    if (words.Count > 0)
                    {
                        foreach (var w in words)
                        {
                            if (pName.Contains(w))
                            {
                                matches = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        matches = pName.StartsWith("BATT_") || pName.StartsWith("RTL_") || pName.StartsWith("WPNAV_");
                    }

                    if (matches)
                    {
                        prompt += $"- {kvp.Key}: {kvp.Value}\n";
                        count++;
                        if (count >= 30) break;
                    }
                }
                // With no match, the first 15 parameters serve as context.
                if (count == 0)
                {
                    foreach (var kvp in _parent.Parameters.Take(15))
                    {
                        prompt += $"- {kvp.Key}: {kvp.Value}\n";
                    }
                }
            }
            prompt += "---------------------------\n\n";
        }

        return prompt;
    }

    /// <summary>
    /// Script panel state: the text box, its parsed rows and problems, a summary line, and busy
    /// flags for applying and refreshing.
    /// </summary>
    [ObservableProperty]
    private bool _isScriptOpen;

    [ObservableProperty]
    private string _scriptText = string.Empty;

    [ObservableProperty]
    private string _scriptSummary = string.Empty;

    [ObservableProperty]
    private bool _isScriptApplying;

    [ObservableProperty]
    private bool _isScriptRefreshing;

    /// <summary>
    /// Both collections are rebuilt from scratch on each parse.
    /// </summary>
    public ObservableCollection<ParameterScriptRow> ScriptRows { get; } = new();
    public ObservableCollection<string> ScriptProblems { get; } = new();

    public bool HasScriptRows => ScriptRows.Count > 0;
    public bool HasScriptProblems => ScriptProblems.Count > 0;

    /// <summary>The drone has not answered yet — values beside "현재" would be empty
    /// and rows would all say "기체에 없음". Wait for the parameters instead.</summary>
    public bool IsScriptWaitingForParameters => !_parent.IsParametersReady;

    /// <summary>
    /// Rows stay hidden until parameters are ready, even when the script parsed.
    /// </summary>
    public bool ShowScriptRows => HasScriptRows && !IsScriptWaitingForParameters;

    public string ScriptWaitingText => _parent.IsConnected
        ? "기체에서 파라미터를 받는 중입니다. 다 받은 뒤에 비교합니다."
        : "기체에 연결되어 있지 않습니다. 연결하면 현재 값과 비교합니다.";

    /// <summary>
    /// Re-announces the properties that depend on parameter readiness and, while the panel is open,
    /// reparses so current values fill in.
    /// </summary>
    public void NotifyParameterAvailabilityChanged()
    {
        OnPropertyChanged(nameof(IsScriptWaitingForParameters));
        OnPropertyChanged(nameof(ShowScriptRows));
        OnPropertyChanged(nameof(ScriptWaitingText));
        if (IsScriptOpen) ParseScript();
    }

    /// <summary>
    /// Chat shows only while neither settings nor script is open.
    /// </summary>
    public bool IsChatVisible => !IsSettingsOpen && !IsScriptOpen;

    /// <summary>
    /// Opening settings closes the script; closing settings does not reopen anything.
    /// </summary>
    partial void OnIsSettingsOpenChanged(bool value)
    {
        if (value) IsScriptOpen = false;
        OnPropertyChanged(nameof(IsChatVisible));
    }

    partial void OnIsScriptOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsChatVisible));
    }

    [RelayCommand]
    private void ToggleScript()
    {
        // Opening the script closes settings, so the two panels never show together.
        IsScriptOpen = !IsScriptOpen;
        if (IsScriptOpen) IsSettingsOpen = false;
    }

    [RelayCommand]
    private void ClearScript()
    {
        ScriptText = string.Empty;
    }

    partial void OnScriptTextChanged(string value)
    {
        // Every edit reparses the whole text.
        ParseScript();
    }

    /// <summary>
    /// Rebuilds the rows from ScriptText against current drone values. Problems get a line-number
    /// prefix, rows get the current value, duplicates keep the last line, and rows taken from
    /// comments are dropped when the drone has no value for them.
    /// </summary>
    private void ParseScript()
    {
        ScriptRows.Clear();
        ScriptProblems.Clear();

        var parsed = ParameterScript.Parse(ScriptText);

        foreach (var problem in parsed.Problems)
            ScriptProblems.Add($"{problem.LineNumber}행: {problem.Reason}");

        // The later line wins when a name repeats.
        var indexByName = new Dictionary<string, ParameterScriptRow>(StringComparer.Ordinal);

        foreach (var entry in parsed.Entries)
        {
            // A null current value means the parent holds no value for that name, so the row has
            // nothing to compare against.
            float? current = _parent.TryGetParameterValue(entry.Name, out var cur) ? cur : null;
            var row = new ParameterScriptRow
            {
                Name = entry.Name,
                NewValue = entry.Value,
                LineNumber = entry.LineNumber,
                Source = entry.Source,
                CurrentValue = current
            };

            // A printed parameter file includes defaults that are not in the script at all.
            if (entry.Source == ParameterScriptSource.Comment && !current.HasValue)
                continue;

            // Only rows from plain script lines start selected, and only if they can be applied;
            // rows taken from comments must be ticked by hand.
            row.IsSelected = row.CanApply && entry.Source == ParameterScriptSource.Line;

            if (indexByName.TryGetValue(entry.Name, out var earlier))
                ScriptRows.Remove(earlier);
            indexByName[entry.Name] = row;
            ScriptRows.Add(row);
        }

        // Counts drive the summary; three applicable rows, one unchanged and none unknown give "변경
        // 3개 · 동일 1개 · 기체에 없음 0개".
        var changed = ScriptRows.Count(r => r.CanApply);
        var missing = ScriptRows.Count(r => !r.IsKnown);
        var same = ScriptRows.Count(r => r.IsUnchanged);

        // Empty text gives an empty summary; non-empty text with no rows gets a notice instead.
        ScriptSummary = ScriptRows.Count == 0
            ? (string.IsNullOrWhiteSpace(ScriptText) ? "" : "읽을 수 있는 파라미터가 없습니다.")
            : $"변경 {changed}개 · 동일 {same}개 · 기체에 없음 {missing}개";

        // Properties computed from the collections are raised by hand.
        OnPropertyChanged(nameof(HasScriptRows));
        OnPropertyChanged(nameof(HasScriptProblems));
        OnPropertyChanged(nameof(ShowScriptRows));
        OnPropertyChanged(nameof(IsScriptWaitingForParameters));
        OnPropertyChanged(nameof(ScriptWaitingText));
    }

    /// <summary>
    /// Re-reads the script's parameters from the drone and reparses four times at 500 ms intervals,
    /// about two seconds in all, so values appear as replies arrive. Does nothing while a refresh
    /// runs or when there are no rows.
    /// </summary>
    [RelayCommand]
    private async Task RefreshScriptAsync()
    {
        if (IsScriptRefreshing) return;

        var names = ScriptRows.Select(r => r.Name).Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0) return;

        if (!_parent.IsConnected)
        {
            ScriptSummary = "기체에 연결되어 있지 않습니다.";
            return;
        }

        IsScriptRefreshing = true;
        try
        {
            ScriptSummary = $"{names.Count}개 파라미터를 기체에서 다시 읽는 중…";
            // Read requests are sent without waiting for replies; the polling loop below picks up
            // whatever has arrived.
            foreach (var name in names) _parent.RequestParameterRead(name);

            for (var second = 0; second < 4; second++)
            {
                await Task.Delay(500);
                ParseScript();
            }
        }
        finally
        {
            IsScriptRefreshing = false;
        }
    }

    [RelayCommand]
    private void SelectAllScriptRows()
    {
        // Only rows that can be applied are ticked; the others keep their state.
        foreach (var row in ScriptRows)
        {
            if (row.CanApply) row.IsSelected = true;
        }
    }

    [RelayCommand]
    private void SelectNoScriptRows()
    {
        foreach (var row in ScriptRows)
            row.IsSelected = false;
    }

    /// <summary>
    /// Writes the selected rows that can be applied after a confirmation, then refreshes so the
    /// table shows what the drone now reports.
    /// </summary>
    [RelayCommand]
    private async Task ApplyScriptAsync()
    {
        if (IsScriptApplying) return;

        var chosen = ScriptRows.Where(r => r.IsSelected && r.CanApply).ToList();
        if (chosen.Count == 0)
        {
            ScriptSummary = "적용할 항목이 없습니다.";
            return;
        }

        if (!_parent.IsConnected)
        {
            ScriptSummary = "기체에 연결되어 있지 않습니다.";
            return;
        }

        // With no dialog available, nothing is written.
        var confirm = _parent.ShowConfirmAsync;
        if (confirm == null)
        {
            ScriptSummary = "확인 창을 표시할 수 없어 적용을 취소했습니다.";
            return;
        }

        // The preview lists up to 12 rows. Example: 15 chosen adds "… 외 3개".
        var preview = string.Join("\n",
            chosen.Take(12).Select(r => $"  {r.Name}  {r.CurrentText} → {r.NewText}"));
        if (chosen.Count > 12)
            preview += $"\n  … 외 {chosen.Count - 12}개";

        var ok = await confirm(
            "파라미터 일괄 적용",
            $"{chosen.Count}개 파라미터를 기체에 기록합니다.\n\n{preview}\n\n계속할까요?",
            "적용");
        if (!ok) return;

        IsScriptApplying = true;
        try
        {
            // Go through the same staged → write path the manual editor uses, so a
            // script write behaves exactly like editing the values one by one.
            var nodes = _parent.StageParameterValues(chosen.Select(r => (r.Name, r.NewValue)));
            // An empty result means no chosen name was staged, so nothing is written.
            if (nodes.Count == 0)
            {
                ScriptSummary = "파라미터 트리에서 대상을 찾지 못했습니다.";
                return;
            }

            // After the write, RefreshScriptAsync rereads the values; its own busy flag keeps it
            // from overlapping a manual refresh.
            await _parent.WriteNodesAsync(nodes);
            ScriptSummary = $"{nodes.Count}개 기록 완료 — 기체에서 다시 읽어 확인합니다…";

            await RefreshScriptAsync();
        }
        finally
        {
            IsScriptApplying = false;
        }
    }

    /// <summary>
    /// Terminal pane state: visibility, row height, scrollback text and input line.
    /// </summary>
    [ObservableProperty]
    private bool _isTerminalVisible;

    /// <summary>
    /// Starts at zero height so the pane is collapsed until shown.
    /// </summary>
    [ObservableProperty]
    private GridLength _terminalHeight = new(0, GridUnitType.Pixel);

    [ObservableProperty]
    private string _terminalOutput = "MAVProxy Terminal initialized. Type 'help' for commands.\n";

    [ObservableProperty]
    private string _terminalInputText = string.Empty;

    /// <summary>
    /// Height restored when the pane is shown; 180 pixels until the user resizes.
    /// </summary>
    private double _lastTerminalHeight = 180;

    public string TerminalButtonColor => IsTerminalVisible ? "#00E5FF" : "#8E8E93";

    /// <summary>
    /// Hiding saves the current absolute height before collapsing to 0, and showing restores the
    /// saved value. The zero written here is not recorded, because visibility is already false when
    /// OnTerminalHeightChanged runs.
    /// </summary>
    partial void OnIsTerminalVisibleChanged(bool value)
    {
        if (value)
        {
            TerminalHeight = new GridLength(_lastTerminalHeight);
        }
        else
        {
            if (TerminalHeight.IsAbsolute && TerminalHeight.Value > 0)
            {
                _lastTerminalHeight = TerminalHeight.Value;
            }
            TerminalHeight = new GridLength(0);
        }
        OnPropertyChanged(nameof(TerminalButtonColor));
    }

    /// <summary>
    /// Records splitter drags while visible, so the next show reopens at the same size.
    /// </summary>
    partial void OnTerminalHeightChanged(GridLength value)
    {
        if (IsTerminalVisible && value.IsAbsolute && value.Value > 0)
        {
            _lastTerminalHeight = value.Value;
        }
    }

    [RelayCommand]
    private void ToggleTerminal()
    {
        IsTerminalVisible = !IsTerminalVisible;
    }

    [RelayCommand]
    private void SendTerminal()
    {
        // Blank input does nothing; otherwise the command is echoed after a "> " prompt and then
        // run.
        if (string.IsNullOrWhiteSpace(TerminalInputText))
        {
            return;
        }

        var cmd = TerminalInputText.Trim();
        TerminalInputText = string.Empty;
        TerminalOutput += "\n> " + cmd + "\n";

        ExecuteTerminalCommand(cmd);
    }

    /// <summary>
    /// Words are separated by spaces. The command word is lowercased and names and modes
    /// uppercased, so "param show batt_monitor" looks up "BATT_MONITOR". Actions that talk to the
    /// vehicle print an error when not connected.
    /// </summary>
    private void ExecuteTerminalCommand(string cmd)
    {
        var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;

        var baseCmd = parts[0].ToLower();
        switch (baseCmd)
        {
            case "help":
                TerminalOutput += "Available Commands:\n" +
                                  "  help                          - Show this help message\n" +
                                  "  param set [NAME] [VALUE]      - Set parameter value\n" +
                                  "  param show [NAME]             - Show parameter value\n" +
                                  "  arm                           - Arm vehicle throttle\n" +
                                  "  disarm                        - Disarm vehicle throttle\n" +
                                  "  mode [MODE_NAME]              - Change vehicle flight mode\n" +
                                  "  accelcal                      - Perform accelerometer calibration\n" +
                                  "  reboot                        - Reboot vehicle autopilot\n" +
                                  "  clear                         - Clear terminal screen\n";
                break;

            case "clear":
                TerminalOutput = "Terminal cleared.\n";
                break;

            case "param":
                if (parts.Length < 2)
                {
                    TerminalOutput += "Usage: param [set|show] [args]\n";
                    break;
                }
                var sub = parts[1].ToLower();
                if (sub == "set")
                {
                    // param set needs four words: param, set, name and value.
                    if (parts.Length < 4)
                    {
                        TerminalOutput += "Usage: param set [PARAM_NAME] [VALUE]\n";
                        break;
                    }
                    var name = parts[2].ToUpper();
                    // Numbers are parsed by AiCommandNumber, the same helper used for model
                    // commands.
                    if (Utils.AiCommandNumber.TryParse(parts[3], out float val))
                    {
                        if (_parent.IsConnected)
                        {
                            _parent.SetParameterDirectly(name, val);
                            TerminalOutput += $"Sent parameter set: {name} = {val}\n";
                        }
                        else
                        {
                            TerminalOutput += "Error: Autopilot not connected.\n";
                        }
                    }
                    else
                    {
                        TerminalOutput += "Error: Invalid float value '" + parts[3] + "'\n";
                    }
                }
                else if (sub == "show")
                {
                    // Without a name, prints the loaded parameter count.
                    if (parts.Length < 3)
                    {
                        TerminalOutput += $"Total parameters: {_parent.Parameters.Count}\n";
                    }
                    else
                    {
                        var name = parts[2].ToUpper();
                        // Lookup is by exact uppercase key in the loaded dictionary.
                        if (_parent.Parameters.TryGetValue(name, out var val))
                        {
                            TerminalOutput += $"{name} = {val}\n";
                        }
                        else
                        {
                            TerminalOutput += "Parameter " + name + " not found or not loaded yet.\n";
                        }
                    }
                }
                else
                {
                    TerminalOutput += "Unknown param command: " + sub + "\n";
                }
                break;

            case "arm":
                if (_parent.IsConnected)
                {
                    _parent.ArmVehicle();
                    TerminalOutput += "Sent Arm command to vehicle.\n";
                }
                else
                {
                    TerminalOutput += "Error: Autopilot not connected.\n";
                }
                break;

            case "disarm":
                if (_parent.IsConnected)
                {
                    _parent.DisarmVehicle();
                    TerminalOutput += "Sent Disarm command to vehicle.\n";
                }
                else
                {
                    TerminalOutput += "Error: Autopilot not connected.\n";
                }
                break;

            case "mode":
                if (parts.Length < 2)
                {
                    TerminalOutput += "Usage: mode [MODE_NAME]\n";
                    break;
                }
                var modeName = parts[1].ToUpper();
                if (_parent.IsConnected)
                {
                    _parent.SetFlightMode(modeName);
                    TerminalOutput += "Sent flight mode change command: " + modeName + "\n";
                }
                else
                {
                    TerminalOutput += "Error: Autopilot not connected.\n";
                }
                break;

            case "accelcal":
                if (_parent.IsConnected)
                {
                    // Same guided procedure as Setup > Accelerometer Calibration — the
                    // vehicle asks for six "place the vehicle level and press a key"
                    // orientations, so the flow is stepped, not one-shot.
                    var accel = _parent.Setup.AccelCalibCard;
                    // A second start is refused while either calibration run is active.
                    if (accel.IsAccelCalRunning || accel.IsSimpleCalRunning)
                    {
                        TerminalOutput += "Accelerometer calibration is already in progress — see Setup > Accelerometer Calibration.\n";
                        break;
                    }
                    accel.StartAccelCal();
                    TerminalOutput += "Initiated accelerometer calibration (accelcal).\nThe vehicle asks for six orientations — confirm each one in Setup > Accelerometer Calibration.\n";
                }
                else
                {
                    TerminalOutput += "Error: Autopilot not connected.\n";
                }
                break;

            case "reboot":
                if (_parent.IsConnected)
                {
                    _parent.SendRebootToVehicle();
                    TerminalOutput += "Sent autopilot reboot command.\n";
                }
                else
                {
                    TerminalOutput += "Error: Autopilot not connected.\n";
                }
                break;

            default:
                TerminalOutput += "Unknown command: " + baseCmd + ". Type 'help' for available commands.\n";
                break;
        }
    }

    /// <summary>
    /// Reads the model's tags, performs each one, and returns the conversation
    /// text with the tags removed. Destructive actions (arm/takeoff/mode/waypoint
    /// upload, flashing) ask the user first.
    /// </summary>
    private async Task<string> ParseAndExecuteSystemCommandsAsync(string reply)
    {
        // A null or empty reply passes through unchanged.
        if (string.IsNullOrEmpty(reply)) return reply;

        var sanitized = new StringBuilder();
        var blocked = new List<string>();

        // Works line by line; lines are rejoined with the platform line ending and the result is
        // trimmed.
        var lines = reply.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        foreach (var line in lines)
        {
            var processedLine = line;

            // Finds the first tag start and the next ']' after it. "[COMMAND:" is 9 characters, so
            // the content starts 9 past the tag start; "ok [COMMAND: ARM]" gives "ARM". An
            // unclosed tag ends the loop and stays in the text.
            while (processedLine.Contains("[COMMAND:"))
            {
                var tagStart = processedLine.IndexOf("[COMMAND:");
                var tagEnd = processedLine.IndexOf("]", tagStart);
                if (tagEnd == -1) break;

                var fullCommandTag = processedLine.Substring(tagStart, tagEnd - tagStart + 1);
                var cmdContent = processedLine.Substring(tagStart + 9, tagEnd - (tagStart + 9)).Trim();

                try
                {
                    // Commands run one after another and are awaited, so confirmation dialogs
                    // appear in tag order. A thrown exception is ignored and the tag is still
                    // removed.
                    var refused = await ExecuteCommandContentAsync(cmdContent);
                    if (refused != null) blocked.Add(refused);
                }
                catch (Exception)
                {
                }

                // Replace removes every identical copy of this tag on the line, so identical tags
                // on one line act once; the loop then looks for the next different tag.
                processedLine = processedLine.Replace(fullCommandTag, "");
            }
            sanitized.AppendLine(processedLine);
        }

        var result = sanitized.ToString().Trim();

        // If any action was declined, say so in the bubble rather than returning
        // text with the refusals quietly stripped out.
        if (blocked.Count > 0)
        {
            // Refused labels join into one warning, which becomes the whole text when nothing else
            // remains.
            var note = "⚠️ 사용자가 다음 명령을 거부했습니다: " + string.Join(", ", blocked);
            result = string.IsNullOrEmpty(result) ? note : result + "\n\n" + note;
        }

        return result;
    }

    /// <returns>For a refused action, a short label for it (for the chat bubble).
    /// Null means the command ran.</returns>
    private async Task<string?> ExecuteCommandContentAsync(string cmdContent)
    {
        // Parameter writes act on the drone immediately; a bulk write while the
        // aircraft is armed is refused up front, with the reason on screen.
        if (string.Equals(cmdContent, "WRITE_ALL", StringComparison.OrdinalIgnoreCase) && _parent.IsArmed)
        {
            // The status text is posted to the UI thread and the refusal returned without asking.
            Dispatcher.UIThread.Post(() =>
                _parent.StatusText = "⚠ AI의 모든 파라미터 쓰기 요청을 거부했습니다 — 기체가 ARMED 상태입니다.");
            return "모든 파라미터 쓰기 (ARMED 상태라 자동 거부)";
        }

        // Anything the drone does in the air — or hardware — needs an explicit yes.
        // Reading parameters, opening panes and moving the map stay single-shot;
        // they have no safety consequence.
        if (RequiresConfirmation(cmdContent, out var actionLabel))
        {
            // A declined dialog returns the label so the caller can list it in the warning.
            if (!await ConfirmActuationAsync(actionLabel, cmdContent))
                return actionLabel;
        }

        // Tag names compare ignoring case. Nearly every action is posted to the UI thread and runs
        // after this method returns; executed and unrecognised tags both return null.
        if (cmdContent.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.ConnectCommand.Execute(null));
        }
        else if (cmdContent.Equals("DISCONNECT", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.DisconnectCommand.Execute(null));
        }
        else if (cmdContent.Equals("REBOOT", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SendRebootToVehicle());
        }
        else if (cmdContent.StartsWith("SET_CONNECTION_TYPE ", StringComparison.OrdinalIgnoreCase))
        {
            // 20 is the length of "SET_CONNECTION_TYPE "; the rest, inner spaces included, is the
            // type name, such as "UDP Network".
            var type = cmdContent.Substring(20).Trim();
            Dispatcher.UIThread.Post(() => _parent.SelectedConnectionType = type);
        }
        else if (cmdContent.StartsWith("SET_UDP_HOST ", StringComparison.OrdinalIgnoreCase))
        {
            // 13 is the length of "SET_UDP_HOST ", and equally of the TCP host, both port
            // prefixes, "SELECT_PARAM ", "SEND_MAVLINK " and "ADD_WAYPOINT ".
            var host = cmdContent.Substring(13).Trim();
            Dispatcher.UIThread.Post(() => _parent.UdpHost = host);
        }
        else if (cmdContent.StartsWith("SET_UDP_PORT ", StringComparison.OrdinalIgnoreCase))
        {
            // A port that is not an integer is dropped without a message.
            if (int.TryParse(cmdContent.Substring(13).Trim(), out var port))
            {
                Dispatcher.UIThread.Post(() => _parent.UdpPort = port);
            }
        }
        else if (cmdContent.StartsWith("SET_TCP_HOST ", StringComparison.OrdinalIgnoreCase))
        {
            var host = cmdContent.Substring(13).Trim();
            Dispatcher.UIThread.Post(() => _parent.TcpHost = host);
        }
        else if (cmdContent.StartsWith("SET_TCP_PORT ", StringComparison.OrdinalIgnoreCase))
        {
            if (int.TryParse(cmdContent.Substring(13).Trim(), out var port))
            {
                Dispatcher.UIThread.Post(() => _parent.TcpPort = port);
            }
        }
        else if (cmdContent.StartsWith("SET_PARAM ", StringComparison.OrdinalIgnoreCase))
        {
            // Needs a name and a value; anything after the value is ignored. Example: "SET_PARAM
            // BATT_MONITOR 4" sets BATT_MONITOR to 4. A value that does not parse does nothing.
            var paramParts = cmdContent.Substring(10).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length >= 2)
            {
                var paramName = paramParts[0].Trim();
                if (Utils.AiCommandNumber.TryParse(paramParts[1], out float val))
                {
                    Dispatcher.UIThread.Post(() => _parent.SetParameterDirectly(paramName, val));
                }
            }
        }
        else if (cmdContent.StartsWith("SELECT_PARAM ", StringComparison.OrdinalIgnoreCase))
        {
            var paramName = cmdContent.Substring(13).Trim();
            Dispatcher.UIThread.Post(() => _parent.SelectParameterInUi(paramName));
        }
        else if (cmdContent.Equals("READ_ALL", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.FetchParametersCommand.Execute(null));
        }
        else if (cmdContent.Equals("WRITE_ALL", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.WriteAllModifiedCommand.Execute(null));
        }
        else if (cmdContent.Equals("OPEN_FLIGHT_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SelectFlightViewCommand.Execute(null));
        }
        else if (cmdContent.Equals("OPEN_PLAN_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SelectPlanViewCommand.Execute(null));
        }
        else if (cmdContent.Equals("OPEN_PARAMETER_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SelectParameterViewCommand.Execute(null));
        }
        else if (cmdContent.Equals("OPEN_LOG_DOWNLOADER", StringComparison.OrdinalIgnoreCase))
        {
            // Skipped when the parent supplies no window opener.
            if (_parent.OpenLogDownloaderWindowAsync != null)
            {
                Dispatcher.UIThread.Post(async () => await _parent.OpenLogDownloaderWindowAsync());
            }
        }
        else if (cmdContent.Equals("SAVE_PARAMETERS_TO_FILE", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SaveToFileCommand.Execute(null));
        }
        else if (cmdContent.Equals("LOAD_PARAMETERS_FROM_FILE", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.LoadFromFileCommand.Execute(null));
        }
        else if (cmdContent.Equals("APPLY_ALL_FILE_VALUES", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.ApplyAllFileValuesCommand.Execute(null));
        }
        else if (cmdContent.Equals("OPEN_FIRMWARE_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.ShowFirmwareViewCommand.Execute(null));
        }
        else if (cmdContent.StartsWith("OPEN_SETUP_VIEW ", StringComparison.OrdinalIgnoreCase))
        {
            var section = cmdContent.Substring(16).Trim();
            Dispatcher.UIThread.Post(() => _parent.SelectSetupViewCommand.Execute(section));
        }
        else if (cmdContent.Equals("SELECT_FIRMWARE_FILE", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.Firmware.SelectFirmwareFileCommand.Execute(null));
        }
        else if (cmdContent.Equals("FLASH_FIRMWARE", StringComparison.OrdinalIgnoreCase))
        {
            // Flashing starts only if the command's CanExecute allows it; otherwise the reason
            // goes to the status bar. The check runs on the UI thread, after the user's
            // confirmation.
            Dispatcher.UIThread.Post(() =>
            {
                var flash = _parent.Firmware.FlashFirmwareCommand;
                if (flash.CanExecute(null)) flash.Execute(null);
                else _parent.StatusText = "⚠ AI의 펌웨어 플래시 요청을 거부했습니다 — 연결 해제 상태에서 파일을 선택한 뒤에만 가능합니다.";
            });
        }

        // --- GCS Layout and View Pane toggling ---
        else if (cmdContent.Equals("OPEN_CONNECTION_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.IsLeftPanelExpanded = true);
        }
        else if (cmdContent.Equals("CLOSE_CONNECTION_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.IsLeftPanelExpanded = false);
        }
        else if (cmdContent.Equals("OPEN_WORKSPACE_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.IsWorkspaceExpanded = true);
        }
        else if (cmdContent.Equals("CLOSE_WORKSPACE_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.IsWorkspaceExpanded = false);
        }

        // --- Map control commands ---
        else if (cmdContent.Equals("MAP_ZOOM_IN", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.TriggerMapZoomIn());
        }
        else if (cmdContent.Equals("MAP_ZOOM_OUT", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.TriggerMapZoomOut());
        }
        else if (cmdContent.Equals("MAP_CENTER_DRONE", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.TriggerMapCenterOnDrone());
        }
        else if (cmdContent.StartsWith("MAP_SET_PROVIDER ", StringComparison.OrdinalIgnoreCase))
        {
            var providerName = cmdContent.Substring(17).Trim();
            Dispatcher.UIThread.Post(() => _parent.TriggerMapSetProvider(providerName));
        }
        else if (cmdContent.StartsWith("MAP_SET_LAYER ", StringComparison.OrdinalIgnoreCase))
        {
            var layerName = cmdContent.Substring(14).Trim();
            Dispatcher.UIThread.Post(() => _parent.TriggerMapSetLayer(layerName));
        }
        else if (cmdContent.StartsWith("MAP_ZOOM ", StringComparison.OrdinalIgnoreCase))
        {
            if (int.TryParse(cmdContent.Substring(9).Trim(), out var zoomLevel))
            {
                Dispatcher.UIThread.Post(() => _parent.TriggerMapZoomTo(zoomLevel));
            }
        }
        else if (cmdContent.StartsWith("MAP_MOVE ", StringComparison.OrdinalIgnoreCase))
        {
            // MAP_MOVE is handled like MAP_CENTER: latitude, longitude and an optional integer
            // zoom, separated by spaces or commas.
            var argsStr = cmdContent.Substring(9).Trim();
            var moveParts = argsStr.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (moveParts.Length >= 2 &&
                Utils.AiCommandNumber.TryParse(moveParts[0], out double lat) &&
                Utils.AiCommandNumber.TryParse(moveParts[1], out double lon))
            {
                int? zoom = null;
                if (moveParts.Length >= 3 && int.TryParse(moveParts[2], out var parsedZoom))
                {
                    zoom = parsedZoom;
                }
                Dispatcher.UIThread.Post(() => _parent.TriggerMapCenterOn(lat, lon, zoom));
            }
        }
        else if (cmdContent.StartsWith("MAP_CENTER ", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "MAP_CENTER 37.5665 126.9780 15" centres there with zoom 15; a third value
            // that is not an integer is passed as a null zoom.
            var argsStr = cmdContent.Substring(11).Trim();
            var centerParts = argsStr.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (centerParts.Length >= 2 &&
                Utils.AiCommandNumber.TryParse(centerParts[0], out double lat) &&
                Utils.AiCommandNumber.TryParse(centerParts[1], out double lon))
            {
                int? zoom = null;
                if (centerParts.Length >= 3 && int.TryParse(centerParts[2], out var parsedZoom))
                {
                    zoom = parsedZoom;
                }
                Dispatcher.UIThread.Post(() => _parent.TriggerMapCenterOn(lat, lon, zoom));
            }
        }
        // --- MAVLink control commands ---
        else if (cmdContent.StartsWith("SEND_MAVLINK ", StringComparison.OrdinalIgnoreCase))
        {
            var argsStr = cmdContent.Substring(13).Trim();
            var mavParts = argsStr.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The command id must be an integer in ushort range. Each of up to seven parameters
            // defaults to 0 when missing or unparseable. Example: "SEND_MAVLINK 400 1" sends id
            // 400 with p1 = 1 and p2 to p7 = 0.
            if (mavParts.Length >= 1 && ushort.TryParse(mavParts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var cmdId))
            {
                float p1 = mavParts.Length > 1 && Utils.AiCommandNumber.TryParse(mavParts[1], out float p1_) ? p1_ : 0f;
                float p2 = mavParts.Length > 2 && Utils.AiCommandNumber.TryParse(mavParts[2], out float p2_) ? p2_ : 0f;
                float p3 = mavParts.Length > 3 && Utils.AiCommandNumber.TryParse(mavParts[3], out float p3_) ? p3_ : 0f;
                float p4 = mavParts.Length > 4 && Utils.AiCommandNumber.TryParse(mavParts[4], out float p4_) ? p4_ : 0f;
                float p5 = mavParts.Length > 5 && Utils.AiCommandNumber.TryParse(mavParts[5], out float p5_) ? p5_ : 0f;
                float p6 = mavParts.Length > 6 && Utils.AiCommandNumber.TryParse(mavParts[6], out float p6_) ? p6_ : 0f;
                float p7 = mavParts.Length > 7 && Utils.AiCommandNumber.TryParse(mavParts[7], out float p7_) ? p7_ : 0f;

                Dispatcher.UIThread.Post(() => _parent.SendMavlinkCommand(cmdId, p1, p2, p3, p4, p5, p6, p7));
            }
        }
        else if (cmdContent.Equals("ARM", StringComparison.OrdinalIgnoreCase))
        {
            // ARM and DISARM use the same command, with p1 set to 1 or 0.
            Dispatcher.UIThread.Post(() => _parent.SendMavlinkCommand((ushort)MAVLink.MAV_CMD.COMPONENT_ARM_DISARM, 1f, 0f, 0f, 0f, 0f, 0f, 0f));
        }
        else if (cmdContent.Equals("DISARM", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SendMavlinkCommand((ushort)MAVLink.MAV_CMD.COMPONENT_ARM_DISARM, 0f, 0f, 0f, 0f, 0f, 0f, 0f));
        }
        else if (cmdContent.StartsWith("TAKEOFF ", StringComparison.OrdinalIgnoreCase))
        {
            var altStr = cmdContent.Substring(8).Trim();
            if (Utils.AiCommandNumber.TryParse(altStr, out float alt))
            {
                // The takeoff altitude goes in the seventh parameter; an altitude that does not
                // parse sends nothing.
                Dispatcher.UIThread.Post(() => _parent.SendMavlinkCommand((ushort)MAVLink.MAV_CMD.NAV_TAKEOFF, 0f, 0f, 0f, 0f, 0f, 0f, alt));
            }
        }
        else if (cmdContent.Equals("LAND", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SendMavlinkCommand((ushort)MAVLink.MAV_CMD.NAV_LAND, 0f, 0f, 0f, 0f, 0f, 0f, 0f));
        }
        else if (cmdContent.Equals("RTL", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.SendMavlinkCommand((ushort)MAVLink.MAV_CMD.NAV_RETURN_TO_LAUNCH, 0f, 0f, 0f, 0f, 0f, 0f, 0f));
        }
        else if (cmdContent.StartsWith("SET_MODE ", StringComparison.OrdinalIgnoreCase))
        {
            var modeName = cmdContent.Substring(9).Trim();
            Dispatcher.UIThread.Post(() => _parent.SetFlightMode(modeName));
        }
        else if (cmdContent.StartsWith("MOVE_TO ", StringComparison.OrdinalIgnoreCase))
        {
            var argsStr = cmdContent.Substring(8).Trim();
            var moveParts = argsStr.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (moveParts.Length >= 2 &&
                Utils.AiCommandNumber.TryParse(moveParts[0], out double lat) &&
                Utils.AiCommandNumber.TryParse(moveParts[1], out double lon))
            {
                // Without a third value, the drone's current altitude is reused.
                float alt = (moveParts.Length > 2 && Utils.AiCommandNumber.TryParse(moveParts[2], out float altParsed)) ? altParsed : (float)_parent.Altitude;
                Dispatcher.UIThread.Post(() => _parent.SendReposition(lat, lon, alt));
            }
        }
        else if (cmdContent.StartsWith("SET_SPEED ", StringComparison.OrdinalIgnoreCase))
        {
            var speedStr = cmdContent.Substring(10).Trim();
            // A speed that does not parse sends nothing.
            if (Utils.AiCommandNumber.TryParse(speedStr, out float speed))
            {
                Dispatcher.UIThread.Post(() => _parent.SendMavlinkCommand((ushort)MAVLink.MAV_CMD.DO_CHANGE_SPEED, 1f, speed, -1f, 0f, 0f, 0f, 0f));
            }
        }
        else if (cmdContent.Equals("CLOSE_AI_VIEW", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => IsAiPanelExpanded = false);
        }

        // --- Waypoint and Plan commands ---
        else if (cmdContent.Equals("CLEAR_WAYPOINTS", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() => _parent.ClearWaypointsCommand.Execute(null));
        }
        else if (cmdContent.StartsWith("ADD_WAYPOINT ", StringComparison.OrdinalIgnoreCase))
        {
            var argsStr = cmdContent.Substring(13).Trim();
            var wpParts = argsStr.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (wpParts.Length >= 2 &&
                Utils.AiCommandNumber.TryParse(wpParts[0], out double lat) &&
                Utils.AiCommandNumber.TryParse(wpParts[1], out double lon))
            {
                // With an altitude, the waypoint just added is taken as the last in the list and
                // its metrics recalculated; without one, AddWaypointAt's altitude stands.
                double? alt = (wpParts.Length > 2 && Utils.AiCommandNumber.TryParse(wpParts[2], out double altParsed)) ? altParsed : null;
                Dispatcher.UIThread.Post(() =>
                {
                    _parent.AddWaypointAt(lat, lon);
                    if (alt.HasValue && _parent.Waypoints.Count > 0)
                    {
                        _parent.Waypoints.Last().Altitude = alt.Value;
                        _parent.RecalculateWaypointMetrics();
                    }
                });
            }
        }
        else if (cmdContent.Equals("UPLOAD_WAYPOINTS", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A transfer already in progress blocks a second one, and the plan status says so.
                if (_parent.Plan?.IsMissionTransferBusy ?? false)
                {
                    _parent.PlanStatusText = "다른 임무 전송이 진행 중입니다.";
                }
                else
                {
                    _parent.UploadMissionCommand.Execute(null);
                }
            });
        }
        else if (cmdContent.Equals("DOWNLOAD_WAYPOINTS", StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_parent.Plan?.IsMissionTransferBusy ?? false)
                {
                    _parent.PlanStatusText = "다른 임무 전송이 진행 중입니다.";
                }
                else
                {
                    _parent.DownloadMissionCommand.Execute(null);
                }
            });
        }

        // Reached for executed and unknown commands alike.
        return null;
    }

    /// <summary>Tags that move the vehicle, change its mode or state hardware,
    /// or change which link the station talks to the vehicle over.</summary>
    private static bool RequiresConfirmation(string cmdContent, out string actionLabel)
    {
        // Uppercases once, then checks the prefixes of argument-taking tags, each with its
        // trailing space, before whole words. Example: "set_mode loiter" matches "SET_MODE " and
        // gets the mode-change label, while "ARM" must match the whole content.
        actionLabel = "";
        var content = cmdContent.ToUpperInvariant();

        var actuations = new (string Prefix, string Label)[]
        {
            ("TAKEOFF ", "이륙 (Takeoff)"),
            ("SET_MODE ", "비행 모드 변경"),
            ("MOVE_TO ", "지정 위치로 이동 (Reposition)"),
            ("SET_SPEED ", "비행 속도 변경"),
            ("SEND_MAVLINK ", "임의 MAVLink 명령 전송"),
            ("SET_PARAM ", "파라미터 변경"),
            ("SET_CONNECTION_TYPE ", "연결 방식 변경"),
            ("SET_UDP_HOST ", "UDP 호스트 변경"),
            ("SET_UDP_PORT ", "UDP 포트 변경"),
            ("SET_TCP_HOST ", "TCP 호스트 변경"),
            ("SET_TCP_PORT ", "TCP 포트 변경")
        };
        foreach (var (prefix, label) in actuations)
        {
            if (content.StartsWith(prefix)) { actionLabel = label; return true; }
        }

        // Tags absent from both lists, such as map moves, view changes, READ_ALL, SELECT_PARAM or
        // ADD_WAYPOINT, run without a dialog.
        var exact = new (string Content, string Label)[]
        {
            ("ARM", "기체 시동 (ARM)"),
            ("DISARM", "기체 시동 해제 (DISARM)"),
            ("LAND", "착륙 (LAND)"),
            ("RTL", "자동 복귀 (RTL)"),
            ("WRITE_ALL", "변경된 전체 파라미터 쓰기"),
            ("APPLY_ALL_FILE_VALUES", "파일의 파라미터 값 전체 적용"),
            ("REBOOT", "기체 재부팅"),
            ("FLASH_FIRMWARE", "펌웨어 플래시"),
            ("UPLOAD_WAYPOINTS", "미션(웨이포인트) 업로드"),
            ("CLEAR_WAYPOINTS", "웨이포인트 전체 삭제"),
            ("CONNECT", "기체 연결"),
            ("DISCONNECT", "기체 연결 해제")
        };
        foreach (var (word, label) in exact)
        {
            if (content.Equals(word)) { actionLabel = label; return true; }
        }

        return false;
    }

    private async Task<bool> ConfirmActuationAsync(string actionLabel, string cmdContent)
    {
        // Shows the label and the raw tag text and returns the user's answer.
        var confirm = _parent.ShowConfirmAsync;
        if (confirm == null)
        {
            // Nothing can be shown to ask with, so the safe answer is no.
            return false;
        }

        return await confirm(
            "AI 명령 확인",
            $"AI가 다음 명령을 실행하려고 합니다:\n\n" +
            $"• {actionLabel}\n" +
            $"[COMMAND: {cmdContent}]\n\n" +
            "실행할까요?",
            "실행");
    }

    /// <summary>
    /// Fills the [REQUEST: ...] tags from live GCS data. Returns the question text
    /// and any images to attach to the follow-up turn.
    /// </summary>
    private async Task<(string? Prompt, List<string> Images)> ProcessRequestTagsAsync(string reply)
    {
        // Both start null. C# string += on null yields just the appended text, so several PARAM
        // tags build one block.
        string? requestPrompt = null;
        List<string>? requestImages = null;

        var lines = reply.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        foreach (var line in lines)
        {
            // Only the first [REQUEST: tag on each line is read; a line without a closing ']' is
            // skipped.
            if (!line.Contains("[REQUEST:")) continue;

            var tagStart = line.IndexOf("[REQUEST:");
            var tagEnd = line.IndexOf("]", tagStart);
            if (tagEnd == -1) continue;

            // "[REQUEST:" is also 9 characters, so the content starts 9 past the tag start.
            var reqContent = line.Substring(tagStart + 9, tagEnd - (tagStart + 9)).Trim();

            if (reqContent.StartsWith("PARAM ", StringComparison.OrdinalIgnoreCase))
            {
                var paramNames = reqContent.Substring(6).Trim().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Requested Parameter Data:");
                foreach (var pName in paramNames)
                {
                    var upperName = pName.ToUpperInvariant();
                    // Exact lookup uses the uppercased name.
                    if (_parent.Parameters.TryGetValue(upperName, out var foundVal))
                    {
                        sb.AppendLine($"- {upperName}: {foundVal}");
                    }
                    else
                    {
                        // Fuzzy fallback: keys that contain the name or are contained in it, with
                        // or without underscores, up to 10. Example: "EK3_" is not itself a key,
                        // so the first ten keys containing "EK3_" in dictionary order are
                        // suggested.
                        var cleanSearch = upperName.Replace("_", "");
                        var matches = _parent.Parameters.Keys
                            .Where(k => k.Contains(upperName) || upperName.Contains(k) || k.Replace("_", "").Contains(cleanSearch) || cleanSearch.Contains(k.Replace("_", "")))
                            .Take(10)
                            .ToList();
                        if (matches.Count > 0)
                        {
                            sb.AppendLine($"- {upperName}: Not Found (Did you mean: {string.Join(", ", matches)}?)");
                        }
                        else
                        {
                            sb.AppendLine($"- {upperName}: Unknown / Not Loaded");
                        }
                    }
                }
                requestPrompt += sb.ToString();
            }
            else if (reqContent.Equals("MAP_CAPTURE", StringComparison.OrdinalIgnoreCase))
            {
                // Capture failures go back to the model as text in place of an image.
                if (_parent.RequestMapCaptureBase64 != null)
                {
                    try
                    {
                        var base64 = await _parent.RequestMapCaptureBase64();
                        if (!string.IsNullOrEmpty(base64))
                        {
                            (requestImages ??= new List<string>()).Add(base64);
                        }
                    }
                    catch (Exception ex)
                    {
                        requestPrompt += $"\nMap Capture failed: {ex.Message}\n";
                    }
                }
                else
                {
                    requestPrompt += "\nMap Capture failed: Map is not loaded.\n";
                }
            }
        }

        // Either value may be null; the caller starts a follow-up only when one of them holds
        // something.
        return (requestPrompt, requestImages);
    }
}
