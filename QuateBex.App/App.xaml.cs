/*
 * The start. One instance only: a second launch hands its quatebex:// link to the first and exits.
 * The first registers the scheme, listens for forwarded links, restores the sign-in session, builds
 * the turn pipeline with its Windows parts, the panel, the tray icon and two global hotkeys
 * (Ctrl+Alt+Space toggles dictation, Ctrl+Alt+Q opens the composer). Settings are environment
 * variables named QUATEBEX_*, each with a default in the code.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using QuateBex.App.Auth;
using QuateBex.App.Candidates;
using QuateBex.App.Diagnostics;
using QuateBex.App.Overlay;
using QuateBex.App.Panel;
using QuateBex.Audio;
using QuateBex.Capture;
using QuateBex.Core.Tts;
using QuateBex.Core.Turn;

namespace QuateBex.App;

public partial class App : Application
{
    private const int DictationHotkeyId = 1;
    private const int ComposerHotkeyId = 2;
    private const uint ModAlt = 0x1;
    private const uint ModControl = 0x2;
    private const uint VirtualKeySpace = 0x20;
    private const uint VirtualKeyQ = 0x51;
    private const int WmHotkey = 0x0312;

    private SingleInstanceCoordinator? _singleInstance;
    private TurnOrchestrator? _turnOrchestrator;
    private WasapiAssemblyAiTranscriber? _transcriber;
    private PanelWindow? _panel;
    private TrayIconController? _trayIcon;
    private CancellationTokenSource? _turnCancellation;
    private bool _dictating;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _singleInstance = new SingleInstanceCoordinator();
        if (!_singleInstance.IsFirstInstance)
        {
            string? callbackUrl = e.Args.FirstOrDefault(argument =>
                argument.StartsWith(UriSchemeRegistrar.SchemeName + "://", StringComparison.OrdinalIgnoreCase));
            if (callbackUrl is not null)
            {
                _singleInstance.SendToFirstInstance(callbackUrl);
            }

            _singleInstance.Dispose();
            Shutdown();
            return;
        }

        UriSchemeRegistrar.RegisterCurrentExecutable();
        var httpClient = new HttpClient();
        var authManager = new SupabaseAuthManager(httpClient, new DpapiTokenStore());
        _singleInstance.CallbackUrlReceived += callbackUrl =>
            _ = authManager.CompleteSignInFromCallbackAsync(callbackUrl, CancellationToken.None);
        _singleInstance.StartCallbackServer();

        var sessionIdentity = new SessionIdentity(
            LoadOrCreateInstallId(),
            Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0");
        var turnClient = new WorkerTurnClient(
            httpClient, new Uri(Setting("QUATEBEX_WORKER_URL", "https://worker.example")), sessionIdentity, authManager);
        var overlay = new OverlayWindow();
        overlay.Show();
        _turnOrchestrator = new TurnOrchestrator(
            turnClient,
            new GdiScreenCapturer(),
            new UiAutomationCandidateSource(),
            new NAudioTtsPlayer(),
            overlay,
            new TtsPlaybackPolicy(),
            sessionIdentity);
        _transcriber = new WasapiAssemblyAiTranscriber(turnClient);

        var panel = new PanelWindow();
        _panel = panel;
        panel.ComposerSubmitted += text =>
        {
            panel.AppendUserMessage(text);
            RunTurn(text, "text");
        };
        panel.SignInRequested += authManager.StartSignIn;
        _turnOrchestrator.AssistantSaid += panel.AppendAssistantMessage;
        _turnOrchestrator.StatusChanged += panel.SetStatus;
        authManager.AuthStateChanged += () => panel.SetSignedInEmail(authManager.SignedInEmail);
        panel.SetSignedInEmail(authManager.SignedInEmail);

        _trayIcon = new TrayIconController(panel.ToggleVisibility, authManager.StartSignIn, CheckForUpdates, Quit);
        RegisterHotkeys(panel);
    }

    private static string Setting(string name, string defaultValue) =>
        Environment.GetEnvironmentVariable(name) ?? defaultValue;

    /// <summary>Each new turn cancels the one before; the orchestrator supersedes its speech and cue.</summary>
    private void RunTurn(string text, string inputSource)
    {
        var turnCancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _turnCancellation, turnCancellation)?.Cancel();
        _ = _turnOrchestrator!.RunTurnAsync(text, inputSource, turnCancellation.Token);
    }

    /// <summary>The first press starts listening, the second sends what was heard as a voice turn.</summary>
    private async void ToggleDictation()
    {
        try
        {
            if (!_dictating)
            {
                _dictating = true;
                _panel!.SetStatus("listening");
                await _transcriber!.StartAsync(CancellationToken.None);
                return;
            }

            _dictating = false;
            string? transcript = await _transcriber!.FinishAsync(CancellationToken.None);
            if (string.IsNullOrWhiteSpace(transcript))
            {
                _panel!.SetStatus("idle");
                return;
            }

            _panel!.AppendUserMessage(transcript);
            RunTurn(transcript, "voice");
        }
        catch (Exception ex)
        {
            Logger.LogException("App.ToggleDictation", ex);
            _dictating = false;
            _panel!.SetStatus("error:" + ex.GetType().Name);
        }
    }

    // Opens the download page in the default browser, the way sign-in opens its page.
    private static void CheckForUpdates() =>
        Process.Start(new ProcessStartInfo(Setting("QUATEBEX_UPDATE_URL", "https://quatebex.example/download")) { UseShellExecute = true });

    private void Quit()
    {
        _turnCancellation?.Cancel();
        _trayIcon?.Dispose();
        _singleInstance?.Dispose();
        Shutdown();
    }

    private static string LoadOrCreateInstallId()
    {
        string installIdPath = Path.Combine(Logger.AppDataDirectory, "install-id");
        try
        {
            if (File.Exists(installIdPath))
            {
                return File.ReadAllText(installIdPath).Trim();
            }

            string installId = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Logger.AppDataDirectory);
            File.WriteAllText(installIdPath, installId);
            return installId;
        }
        catch (Exception ex)
        {
            Logger.LogException("App.LoadOrCreateInstallId", ex);
            return Guid.NewGuid().ToString("D");
        }
    }

    private void RegisterHotkeys(Window window)
    {
        IntPtr windowHandle = new WindowInteropHelper(window).EnsureHandle();
        HwndSource.FromHwnd(windowHandle).AddHook(OnWindowMessage);
        RegisterHotKey(windowHandle, DictationHotkeyId, ModControl | ModAlt, VirtualKeySpace);
        RegisterHotKey(windowHandle, ComposerHotkeyId, ModControl | ModAlt, VirtualKeyQ);
    }

    private IntPtr OnWindowMessage(IntPtr windowHandle, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotkey && wParam.ToInt32() == DictationHotkeyId)
        {
            handled = true;
            ToggleDictation();
        }
        else if (message == WmHotkey && wParam.ToInt32() == ComposerHotkeyId)
        {
            handled = true;
            _panel!.ShowAndFocusComposer();
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr windowHandle, int id, uint modifiers, uint virtualKey);
}
