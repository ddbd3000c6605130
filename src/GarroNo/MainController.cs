/*
 * Runs a WPF launcher window: it loads settings and a device id, verifies a card with a remote
 * service, keeps that authorization alive with periodic re-verification, and starts a runtime
 * session that hides the window while it is active. Three timers drive the live parts: a
 * one-second ticker recomputes the remaining time, a heartbeat re-verifies the card, and a
 * connection probe measures service latency. Each async operation gets a token source linked to
 * the window lifetime, and results are applied only if that source is still the current one and
 * the authorization object has not been replaced. Stale runtime events are filtered by a
 * generation counter. Closing may be deferred until a pending diagnostics save finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace GarroNo
{
    /// <summary>
    /// All UI members are touched on the window's dispatcher thread; handlers for events that may
    /// be raised elsewhere marshal back through BeginInvoke before reading or changing state.
    /// </summary>
    public sealed class MainController
    {
        private readonly Window window;
        private readonly SettingsStore store;
        public ILanguageService Languages { get; private set; }
        /// <summary>
        /// Key and arguments of the current status message are kept so ApplyLanguage can re-render
        /// the same message in a new language.
        /// </summary>
        private string messageKey = "";
        private object[] messageArguments = new object[0];
        private Settings settings;
        private readonly ApiClient api = new ApiClient();
        /// <summary>
        /// Used only by the connection probe, so probing never shares a client with login, health
        /// checks or heartbeats.
        /// </summary>
        private readonly ApiClient connectionApi = new ApiClient(TimeSpan.FromSeconds(8));
        private readonly DispatcherTimer connectionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Non-null while a probe is running; a timer tick skips its probe in that case, and a
        /// reset probe cancels and replaces it.
        /// </summary>
        private CancellationTokenSource connectionRequest;
        private string connectionState = "connection.checking";
        private long? connectionLatency;
        /// <summary>
        /// Set in the Closed handler; async continuations check it before touching the UI.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Parent of every linked request token; cancelling it on close aborts all outstanding
        /// requests together.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly DispatcherTimer ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly DispatcherTimer noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private string device = "";
        private string apiKey = "";
        private bool busy;
        /// <summary>
        /// True while code fills the card box or remember box, so their change handlers neither
        /// clear the authorization nor rewrite the stored settings.
        /// </summary>
        private bool initializing = true;
        private AuthorizationInfo authorization;
        /// <summary>
        /// The stopwatch and initialRemaining give a monotonic countdown that UpdateTime compares
        /// with the wall-clock remainder, using the smaller of the two.
        /// </summary>
        private readonly Stopwatch elapsed = new Stopwatch();
        private TimeSpan initialRemaining;
        /// <summary>
        /// Latest UTC time seen; it only moves forward, so setting the system clock back cannot
        /// extend the authorization.
        /// </summary>
        private DateTimeOffset lastObservedUtc;
        private readonly IRuntimeSession runtime;
        private CancellationTokenSource runtimeRequest;
        private bool entering;
        private bool runtimeStarted;
        private bool hadRuntimeAttempt;
        /// <summary>
        /// Incremented whenever a run is stopped, started or retried; runtime events and failure
        /// diagnostics tagged with an older value are dropped. It is read and written through
        /// Interlocked.
        /// </summary>
        private long runtimeGeneration;
        private string runtimeMessageKey = "runtime.ready";
        private uint? runtimeExitCode;
        private readonly ApiClient heartbeatApi = new ApiClient();
        private readonly DispatcherTimer heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        private readonly HeartbeatPolicy heartbeatPolicy;
        private CancellationTokenSource heartbeatRequest;
        /// <summary>
        /// The card that was verified at login, reused by every heartbeat; it is emptied when the
        /// heartbeat stops.
        /// </summary>
        private string sessionCard = "";
        private readonly DiagnosticsUiFlow diagnostics;
        /// <summary>
        /// A runtime failure reported while a start is still in progress is parked here and passed
        /// on when EnterAsync finishes.
        /// </summary>
        private long? pendingDiagnosticGeneration;
        private uint? pendingDiagnosticCode;
        /// <summary>
        /// Pending means a close was cancelled while a diagnostics save completes; ready lets the
        /// follow-up Close pass through OnWindowClosing.
        /// </summary>
        private bool diagnosticsClosePending;
        private bool diagnosticsCloseReady;

        /// <summary>
        /// Looks up a named element and casts it; a missing name yields null, and an element of
        /// another type throws InvalidCastException.
        /// </summary>
        private T UI<T>(string name) where T : class { return (T)window.FindName(name); }
        /// <summary>
        /// Formats a catalog string in the current language; every visible text goes through this.
        /// </summary>
        private string T(string key, params object[] args) { return LanguageCatalog.Format(Languages.CurrentLanguage, key, args); }

        public MainController(Window window) : this(window, new LocalLanguageService(AppStorage.PrepareConfiguration())) { }

        public MainController(Window window, ILanguageService languages)
            : this(window, languages, new NativeRuntimeSession()) { }

        public MainController(Window window, ILanguageService languages, IRuntimeSession runtime)
            : this(window, languages, runtime, new HeartbeatPolicy()) { }

        public MainController(Window window, ILanguageService languages, IRuntimeSession runtime, HeartbeatPolicy heartbeatPolicy)
            : this(window, languages, runtime, heartbeatPolicy, AppStorage.PrepareConfiguration()) { }

        public MainController(Window window, ILanguageService languages, IRuntimeSession runtime,
            HeartbeatPolicy heartbeatPolicy, string dataDirectory)
            : this(window, languages, runtime, heartbeatPolicy, dataDirectory, null) { }

        /// <summary>
        /// Checks its arguments, subscribes to diagnostics and runtime events, wires every button,
        /// box and timer, then loads settings and the device id. ApplyLanguage runs last, once all
        /// state has been loaded.
        /// </summary>
        internal MainController(Window window, ILanguageService languages, IRuntimeSession runtime,
            HeartbeatPolicy heartbeatPolicy, string dataDirectory,
            DiagnosticsUiFlow diagnosticsOverride)
        {
            this.window = window;
            if (languages == null) throw new ArgumentNullException("languages");
            if (runtime == null) throw new ArgumentNullException("runtime");
            this.runtime = runtime;
            if (heartbeatPolicy == null) throw new ArgumentNullException("heartbeatPolicy");
            this.heartbeatPolicy = heartbeatPolicy;
            this.diagnostics = diagnosticsOverride ?? new DiagnosticsUiFlow(
                () => DiagnosticsCoordinator.Shared.CollectAsync(),
                OpenDiagnosticsDirectory);
            this.diagnostics.StateChanged += OnDiagnosticsStateChanged;
            runtime.StateChanged += OnRuntimeStateChanged;
            Languages = languages;
            // The settings store needs a rooted directory, so relative or blank paths are refused.
            if (string.IsNullOrWhiteSpace(dataDirectory) || !System.IO.Path.IsPathRooted(dataDirectory))
                throw new ArgumentException("Absolute configuration directory required.");
            store = new SettingsStore(dataDirectory);
            settings = new Settings();
            UI<Button>("CloseButton").Click += delegate { window.Close(); };
            UI<Button>("MinimizeButton").Click += delegate { window.WindowState = WindowState.Minimized; };
            // Dragging starts only from plain text or the grid background, so the buttons in the
            // title bar still receive their clicks.
            UI<Grid>("TitleBar").MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if(e.OriginalSource is TextBlock || e.OriginalSource is Grid) window.DragMove(); };
            UI<Button>("SettingsButton").Click += delegate { OpenSettings(); };
            UI<Button>("LanguageButton").Click += delegate
            {
                if (!Languages.CanSelectLanguage) return;
                ContextMenu languageMenu = UI<Button>("LanguageButton").ContextMenu;
                // The context menu is opened by hand, positioned under the language button with
                // small offsets, instead of on right-click.
                languageMenu.PlacementTarget = UI<Button>("LanguageButton"); languageMenu.Placement = PlacementMode.Bottom; languageMenu.HorizontalOffset = -14; languageMenu.VerticalOffset = -5; languageMenu.IsOpen = true;
            };
            UI<Button>("BackButton").Click += delegate { Show("LoginPanel"); };
            UI<Button>("SaveButton").Click += async delegate { await SaveSettingsAsync(); };
            UI<Button>("LoginButton").Click += async delegate { await LoginAsync(); };
            UI<Button>("EnterButton").Click += async delegate { await EnterAsync(); };
            UI<Button>("HealthButton").Click += async delegate { await HealthAsync(); };
            // Switching user drops the authorization, which also stops the heartbeat and any
            // running runtime.
            UI<Button>("SwitchButton").Click += delegate { ClearAuthorization(); Show("LoginPanel"); };
            UI<Button>("DiagnosticsExportButton").Click += async delegate { await diagnostics.ExportAsync(); };
            // Opening the folder can throw, for example if the process cannot start; the failure
            // is shown as an error message.
            UI<Button>("DiagnosticsFolderButton").Click += delegate
            {
                try { OpenDiagnosticsDirectory(); }
                catch { Message("diagnostics.openFailed", true); }
            };
            UI<Button>("CopyDeviceButton").Click += delegate { try { Clipboard.SetText(device); Message("status.copied", false); } catch { Message("status.copyFailed", true); } };
            // The authorization belongs to the card that was verified, so any edit to the card
            // discards it; the placeholder is shown only while the box is empty.
            UI<TextBox>("CardBox").TextChanged += delegate { UI<TextBlock>("CardPlaceholder").Visibility = UI<TextBox>("CardBox").Text.Length==0 ? Visibility.Visible : Visibility.Collapsed; if(!initializing) ClearAuthorization(); };
            // Unchecking forgets the stored card at once instead of waiting for the next login.
            UI<CheckBox>("RememberBox").Unchecked += delegate { if(initializing) return; try { settings.RememberCard=false; settings.CardProtected=""; store.Save(settings); } catch { Message("status.forgetFailed", true); } };
            ticker.Tick += delegate { UpdateTime(); };
            heartbeatTimer.Tick += async delegate { await HeartbeatAsync(); };
            noticeTimer.Tick += delegate { noticeTimer.Stop(); UI<Border>("MessageBox").Visibility = Visibility.Collapsed; };
            connectionTimer.Tick += async delegate { await RefreshConnectionAsync(false); };
            // The first probe runs with reset so the indicator starts from the checking state;
            // later ticks only run when no probe is pending.
            window.Loaded += async delegate { if (closed) return; connectionTimer.Start(); await RefreshConnectionAsync(true); };
            window.Closing += OnWindowClosing;
            // Teardown order matters: handlers are detached first, the runtime is stopped before
            // it is disposed, and lifetime is cancelled before the API clients are disposed so
            // in-flight requests end by cancellation. lifetime is disposed last.
            window.Closed += delegate { closed = true; diagnostics.StateChanged -= OnDiagnosticsStateChanged; window.Closing -= OnWindowClosing; Languages.LanguageChanged -= OnLanguageChanged; connectionTimer.Stop(); ticker.Stop(); noticeTimer.Stop(); runtime.StateChanged -= OnRuntimeStateChanged; StopRuntime(); runtime.Dispose(); StopHeartbeat(); lifetime.Cancel(); api.Dispose(); connectionApi.Dispose(); heartbeatApi.Dispose(); lifetime.Dispose(); };
            // Re-reading the system language on activation lets an automatic language preference
            // follow changes made while the window was in the background.
            window.Activated += delegate { LocalLanguageService named = Languages as LocalLanguageService; if(named!=null) named.RefreshSystemLanguage(); };
            // Any failure here leaves the defaults in place, such as an empty device id that later
            // blocks login, and shows the localized error.
            try
            {
                device = DeviceIdentity.Get(dataDirectory);
                settings = store.Load();
                if (string.IsNullOrWhiteSpace(settings.ServiceUrl)) settings.ServiceUrl = "https://service.example";
                apiKey = SettingsStore.Unprotect(settings.ApiKeyProtected);
                // With no stored key, a default key is taken for the configured URL.
                if (string.IsNullOrWhiteSpace(apiKey)) apiKey = ApplicationProfile.GetDefaultKey(settings.ServiceUrl);
                UI<CheckBox>("RememberBox").IsChecked = settings.RememberCard;
                // Setting the card text raises TextChanged, but initializing is still true, so no
                // authorization is cleared.
                if (settings.RememberCard) UI<TextBox>("CardBox").Text = SettingsStore.Unprotect(settings.CardProtected);
            }
            catch (Exception e) { Error(e, "status.initFailed"); }
            // Ids longer than 25 characters are shortened to the first 15, an ellipsis and the
            // last 8; for a 40-character id that is characters 0–14 and 32–39. Shorter ids,
            // including an empty one, show the unavailable text.
            UI<TextBlock>("DeviceShort").Text = device.Length > 25 ? device.Substring(0,15) + "…" + device.Substring(device.Length - 8) : T("status.deviceUnavailable");
            UI<TextBlock>("DeviceShort").ToolTip = device; initializing = false;
            ApplyLanguage();
            // Subscribing after the first ApplyLanguage avoids a second render during
            // construction.
            Languages.LanguageChanged += OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // LanguageChanged may arrive off the UI thread; the queued call is skipped if the
            // window has closed in the meantime.
            if (window.Dispatcher.CheckAccess()) ApplyLanguage();
            else if (!window.Dispatcher.HasShutdownStarted)
                window.Dispatcher.BeginInvoke(new Action(() => { if (!lifetime.IsCancellationRequested) ApplyLanguage(); }));
        }

        private void ApplyLanguage()
        {
            string language = Languages.CurrentLanguage;
            // Each catalog string is published as window resource "L.<key>", so XAML that
            // references those keys updates when they are replaced.
            foreach (string key in LanguageCatalog.Keys) window.Resources["L." + key] = LanguageCatalog.Get(language, key);
            // Sets the XAML language, which governs culture-sensitive formatting in bindings.
            window.Language = XmlLanguage.GetLanguage(language);
            // Match each UI script with its operating-system font; the fallback
            // family keeps other scripts legible.
            string localizedFont = language == "ja-JP" ? "Yu Gothic UI" : language == "ko-KR" ? "Malgun Gothic" : language == "en-US" ? "Segoe UI" : "Microsoft YaHei UI";
            // Every language other than the three compared above falls through to the last family.
            window.FontFamily = new FontFamily(localizedFont + ", Global User Interface");
            UI<TextBlock>("LanguageLabel").Text = LanguageCodes.NativeName(language);
            UI<Button>("LanguageButton").IsEnabled = Languages.CanSelectLanguage;
            UI<Button>("LanguageButton").ToolTip = T(Languages.CanSelectLanguage ? "ui.language" : "ui.managed");
            // The menu is rebuilt on each language change so its labels, fonts and check marks
            // match the current language and preference.
            ContextMenu menu = new ContextMenu { FontFamily = window.FontFamily, FontSize = 13, Tag = T("ui.language"), Style = (Style)window.FindResource("LanguageMenu") };
            TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(menu, TextRenderingMode.Grayscale);
            if (Languages.SupportsAutomaticSelection)
            {
                AddLanguageItem(menu, "auto", T("ui.system"));
                menu.Items.Add(new Separator { Style = (Style)window.FindResource("LanguageSeparator") });
            }
            foreach (string supported in LanguageCodes.Supported) AddLanguageItem(menu, supported, LanguageCodes.NativeName(supported));
            UI<Button>("LanguageButton").ContextMenu = menu;
            // Re-localizes the unavailable text set in the constructor; a long device id is left
            // as is.
            if (device.Length <= 25) UI<TextBlock>("DeviceShort").Text = T("status.deviceUnavailable");
            UI<TextBlock>("StatusText").Text = messageKey.Length==0 ? "" : T(messageKey, messageArguments);
            // Every other localized text is re-rendered here, since none of it binds to the
            // resources above.
            SetBusy(busy); RefreshAuthorizationText(); RenderConnection();
            RenderRuntime();
            RenderDiagnostics();
        }

        private void OnDiagnosticsStateChanged(object sender, EventArgs args)
        {
            // After close, or once the dispatcher is shutting down, updates are dropped.
            if (closed || window.Dispatcher.HasShutdownStarted) return;
            if (window.Dispatcher.CheckAccess()) RenderDiagnostics();
            else
            {
                // BeginInvoke can throw if the dispatcher has shut down between the check and the
                // call; that update is simply lost.
                try { window.Dispatcher.BeginInvoke(new Action(() => { if (!closed) RenderDiagnostics(); })); }
                catch (InvalidOperationException) { }
            }
        }

        private void RenderDiagnostics()
        {
            if (diagnostics == null || closed) return;
            // Export is blocked while a collection runs and while a close is waiting for a save.
            UI<Button>("DiagnosticsExportButton").IsEnabled = !diagnostics.IsCollecting
                && !diagnosticsClosePending;
            UI<Button>("DiagnosticsFolderButton").IsEnabled = !diagnosticsClosePending;
            UI<TextBlock>("DiagnosticsStatus").Text = T(diagnosticsClosePending
                ? "diagnostics.closing" : diagnostics.StatusKey);
        }

        private void OpenDiagnosticsDirectory()
        {
            if (closed || diagnosticsClosePending) return;
            string folder = DiagnosticsCoordinator.Shared.OutputDirectory;
            Directory.CreateDirectory(folder);
            // The folder is quoted so paths with spaces reach Explorer as one argument; the
            // directory is created first so Explorer has something to open.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                { UseShellExecute = true });
        }

        /// <summary>
        /// No diagnostics for exit code 1223, while closing, or when the generation has moved on
        /// because the run was stopped or retried after the failure.
        /// </summary>
        private void RequestFailureDiagnostics(long generation, uint? code)
        {
            if (closed || diagnosticsClosePending || (code == 1223
                || generation != Interlocked.Read(ref runtimeGeneration))) return;
            diagnostics.RecordFailureAsync(generation);
        }

        /// <summary>
        /// On the first close attempt, diagnostics may return a pending save task. In that case the
        /// close is cancelled, the session is ended, the UI is locked, and the method waits. It
        /// then sets diagnosticsCloseReady and calls Close again, which this handler lets through.
        /// Further close attempts during the wait are cancelled without starting a second wait.
        /// </summary>
        private async void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            if (closed || diagnosticsCloseReady) return;
            Task save = diagnostics.BeginClose();
            if (save == null || save.IsCompleted) return;
            args.Cancel = true;
            if (diagnosticsClosePending) return;
            diagnosticsClosePending = true;
            ClearAuthorization();
            SetBusy(true);
            RenderDiagnostics();
            // A failing save is swallowed so the window still closes.
            try { await DiagnosticsUiFlow.WaitForSaveAsync(save); }
            catch { }
            finally
            {
                diagnosticsCloseReady = true;
                if (!closed && !window.Dispatcher.HasShutdownStarted) window.Close();
            }
        }

        private void RenderConnection()
        {
            UI<TextBlock>("ServerStatusText").Text = T(connectionState);
            // Latency is formatted with the invariant culture so the number looks the same in
            // every language.
            UI<TextBlock>("ServerLatencyText").Text = connectionLatency.HasValue ? connectionLatency.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms" : "— ms";
            // One color marks online, one marks offline, and a neutral color covers checking and
            // unconfigured.
            UI<Ellipse>("ServerStatusDot").Fill = (Brush)new BrushConverter().ConvertFromString(connectionState == "connection.online" ? "#539477" : connectionState == "connection.offline" ? "#BD7777" : "#ADB6C1");
            FrameworkElement connection = UI<FrameworkElement>("ServerConnection");
            connection.ToolTip = T("connection.latencyHint");
            // Screen readers get state and latency together, for example "online, 42 ms".
            AutomationProperties.SetName(connection, T(connectionState) + ", " + UI<TextBlock>("ServerLatencyText").Text);
        }

        /// <summary>
        /// reset=false comes from the timer and does nothing while a probe is pending; reset=true
        /// cancels the pending probe and shows the checking state. A result is applied only if its
        /// request is still current, so a superseded probe never overwrites a newer one. Measured
        /// latency is at least 1 ms, so a 0 ms reading shows as 1.
        /// </summary>
        private async Task RefreshConnectionAsync(bool reset)
        {
            if (closed || connectionRequest != null && !reset) return;
            if (connectionRequest != null) connectionRequest.Cancel();
            CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            connectionRequest = request;
            // The URL is read before the await, so a probe always reports on the address it
            // actually tried.
            string url = settings.ServiceUrl;
            try
            {
                if (reset) { connectionState = "connection.checking"; connectionLatency = null; RenderConnection(); }
                if (string.IsNullOrWhiteSpace(url)) { connectionState = "connection.unconfigured"; connectionLatency = null; RenderConnection(); return; }
                Stopwatch clock = Stopwatch.StartNew();
                await connectionApi.CheckHealthAsync(url, request.Token);
                clock.Stop();
                if (closed || request.IsCancellationRequested || connectionRequest != request) return;
                connectionState = "connection.online";
                connectionLatency = Math.Max(1, clock.ElapsedMilliseconds);
                RenderConnection();
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                if (closed || request.IsCancellationRequested || connectionRequest != request) return;
                connectionState = "connection.offline"; connectionLatency = null; RenderConnection();
            }
            finally
            {
                // A reset may already have installed a newer request; only our own is cleared.
                if (connectionRequest == request) connectionRequest = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Each row shows the language's own name with its two-letter code on the right; the
        /// automatic row shows instead which language is currently in effect.
        /// </summary>
        private void AddLanguageItem(ContextMenu menu, string code, string title)
        {
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Each language name uses a font for its own script whatever the UI language is; the
            // automatic entry uses the window font.
            string rowFont = code == "ja-JP" ? "Yu Gothic UI" : code == "ko-KR" ? "Malgun Gothic" : code == "zh-CN" ? "Microsoft YaHei UI" : "Segoe UI";
            TextBlock text = new TextBlock { Text = title, FontFamily = code == "auto" ? window.FontFamily : new FontFamily(rowFont), FontSize = 12.5, Foreground=(Brush)new BrushConverter().ConvertFromString("#475361"), VerticalAlignment=VerticalAlignment.Center };
            if (code == "auto")
            {
                StackPanel panel = new StackPanel();
                panel.Children.Add(text);
                panel.Children.Add(new TextBlock { Text = T("ui.currentLanguage", LanguageCodes.NativeName(Languages.CurrentLanguage)), FontSize = 10.5, Foreground=(Brush)new BrushConverter().ConvertFromString("#98A2B0"), Margin=new Thickness(0,4,0,0) });
                row.Children.Add(panel);
            }
            else
            {
                row.Children.Add(text);
                // The code label is the first two letters upper-cased, so "ja-JP" shows as "JA";
                // codes need at least two characters.
                TextBlock codeLabel = new TextBlock { Text = code.Substring(0,2).ToUpperInvariant(), FontFamily = new FontFamily("Segoe UI"), FontSize = 10, Foreground=(Brush)new BrushConverter().ConvertFromString("#A5AEBA"), VerticalAlignment=VerticalAlignment.Center };
                Grid.SetColumn(codeLabel, 1); row.Children.Add(codeLabel);
            }
            // The automatic entry is checked when the preference is "auto" and any other entry
            // when the preference equals its code.
            MenuItem item = new MenuItem { Header = row, Tag = code, IsCheckable = true, IsChecked = Languages.Preference == code, Style=(Style)window.FindResource("LanguageItem") };
            AutomationProperties.SetName(item, title);
            // Clicking toggles the item's check mark itself; if saving the choice fails,
            // ApplyLanguage rebuilds the menu so the check marks match the preference again.
            item.Click += delegate { try { Languages.SelectLanguage(code); } catch { ApplyLanguage(); Message("status.languageSaveFailed", true); } };
            menu.Items.Add(item);
        }

        private void RefreshAuthorizationText()
        {
            if (authorization == null) return;
            // Non-permanent authorizations are expected to carry an expiry; it is shown in local
            // time in the short date-time pattern of the current language.
            UI<TextBlock>("ExpiryText").Text = authorization.IsPermanent ? T("status.permanent") : authorization.ExpiresUtc.Value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.GetCultureInfo(Languages.CurrentLanguage));
            UpdateTime();
        }
        /// <summary>
        /// A LauncherException supplies its own key and arguments; any other exception shows the
        /// fallback key.
        /// </summary>
        private void Error(Exception exception, string fallbackKey)
        {
            LauncherException localized = exception as LauncherException;
            if (localized == null) { Message(fallbackKey, true); return; }
            Message(localized.ResourceKey, true, localized.Arguments);
        }
        private void Show(string target)
        {
            // Exactly one of the three panels is visible.
            foreach (string id in new[] { "LoginPanel", "SettingsPanel", "SuccessPanel" }) UI<StackPanel>(id).Visibility = id == target ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the title bar layout unchanged when the settings
            // button is not offered.
            UI<Button>("SettingsButton").Visibility = target == "LoginPanel" ? Visibility.Visible : Visibility.Hidden;
            // Enter triggers login on the login panel and the runtime start on the success panel.
            UI<Button>("LoginButton").IsDefault = target == "LoginPanel"; UI<Button>("EnterButton").IsDefault = target == "SuccessPanel";
            UI<ScrollViewer>("ContentScroller").ScrollToTop();
            Message("", false);
        }
        private void OpenSettings() { UI<TextBox>("ServerBox").Text = settings.ServiceUrl ?? ""; UI<PasswordBox>("ApiKeyBox").Password = apiKey; Show("SettingsPanel"); }
        /// <summary>
        /// Validates the URL, which throws on a bad value, and rejects a blank key or one
        /// containing a line break. If the URL or key changed, the remembered card is dropped, e.g.
        /// same URL with a new key gives RememberCard false and an empty card. The new settings are
        /// saved before the in-memory copies change, so a failed save keeps the old ones. Any
        /// session ends, and the probe restarts against the new URL.
        /// </summary>
        private async Task SaveSettingsAsync() 
        {
            try {
                string url=UI<TextBox>("ServerBox").Text.Trim(); Endpoint.Verify(url);
                string key=UI<PasswordBox>("ApiKeyBox").Password.Trim();
                if(string.IsNullOrWhiteSpace(key) || key.Contains("\r") || key.Contains("\n")) throw LauncherException.Localized("error.apiInvalid");
                bool configurationChanged = settings.ServiceUrl != url || apiKey != key;
                Settings updated = new Settings { ServiceUrl=url, ApiKeyProtected=SettingsStore.Protect(key), RememberCard=!configurationChanged && settings.RememberCard, CardProtected=configurationChanged ? "" : settings.CardProtected };
                store.Save(updated); settings=updated; apiKey=key;
                if (configurationChanged)
                {
                    // initializing keeps the box handlers quiet while the card and remember box
                    // are cleared; the authorization is cleared explicitly just below.
                    initializing = true;
                    UI<TextBox>("CardBox").Text = "";
                    UI<CheckBox>("RememberBox").IsChecked = false;
                    initializing = false;
                }
                ClearAuthorization();
                Show("LoginPanel"); Message("status.saved", false);
                await RefreshConnectionAsync(true);
            } catch(Exception e) { Error(e, "status.saveFailed"); }
        }
        /// <summary>
        /// Tests the URL typed in the settings box, not the saved one. The busy state is not reset
        /// after close because the controls may already be gone.
        /// </summary>
        private async Task HealthAsync() 
        {
            if(busy) return; SetBusy(true); Message("", false);
            try {
                await api.CheckHealthAsync(UI<TextBox>("ServerBox").Text, lifetime.Token);
                Message("status.connected", false);
            } catch(OperationCanceledException){ } catch(Exception e){ Error(e, "status.healthFailed"); }
            finally { if(!lifetime.IsCancellationRequested) SetBusy(false); }
        }
        /// <summary>
        /// Needs a configured service, a known device id and a non-empty card; a missing
        /// configuration opens the settings panel instead. A successful verification must allow
        /// repeated checks, because the heartbeat re-verifies the same card. It records the card
        /// and timing base, then starts the ticker and heartbeat.
        /// </summary>
        private async Task LoginAsync() 
        {
            if (busy) return;
            if(string.IsNullOrWhiteSpace(settings.ServiceUrl) || string.IsNullOrWhiteSpace(apiKey)) { OpenSettings(); Message("status.configure", false); return; }
            if(device.Length==0) { Message("status.deviceRetry", true); return; }
            string card=UI<TextBox>("CardBox").Text.Trim(); if(card.Length==0) { Message("error.cardMissing", true); UI<TextBox>("CardBox").Focus(); return; }
            AuthorizationInfo info;
            // Any previous session is ended before verifying, so a failed login leaves nothing
            // authorized.
            ClearAuthorization(); SetBusy(true); Message("", false);
            try {
                info=await api.VerifyAsync(settings.ServiceUrl, apiKey, card, device, lifetime.Token);
                if(lifetime.IsCancellationRequested) return;
                if(!info.CanRepeat) throw LauncherException.Localized("runtime.heartbeatUnavailable");
                authorization = info;
                sessionCard = card;
                heartbeatPolicy.ObserveSuccess();
                lastObservedUtc = DateTimeOffset.UtcNow;
                // Timing base: an expiry two hours away gives initialRemaining 2:00:00; without an
                // expiry it is zero.
                initialRemaining = info.ExpiresUtc.HasValue ? info.ExpiresUtc.Value - lastObservedUtc : TimeSpan.Zero;
                elapsed.Restart(); runtimeMessageKey = "runtime.ready"; Show("SuccessPanel"); RefreshAuthorizationText(); RenderRuntime(); ticker.Start(); heartbeatTimer.Start();
                // Saving the remembered card has its own catch, so a storage failure leaves the
                // login in effect.
                try { settings.RememberCard=UI<CheckBox>("RememberBox").IsChecked==true; settings.CardProtected=settings.RememberCard ? SettingsStore.Protect(card) : ""; store.Save(settings); } catch { Message("status.rememberFailed", true); }
            } catch(OperationCanceledException){ } catch(Exception e){ ClearAuthorization(); Error(e, "status.authFailed"); }
            finally { if(!lifetime.IsCancellationRequested) SetBusy(false); }
        }
        /// <summary>
        /// Ends the session when the heartbeat grace period has expired, or when the countdown
        /// reaches zero; in both cases a hidden window is brought back. The remainder is the
        /// smaller of the wall-clock and stopwatch values. Example: expiry 10:00, login 08:00, so
        /// initialRemaining is 2 h; after 30 min with the clock moved an hour ahead, wall gives
        /// 0:30 and stopwatch 1:30, so 0:30 is used.
        /// </summary>
        private void UpdateTime() 
        {
            if(closed || authorization == null) return;
            if (heartbeatPolicy.GraceExpired)
            {
                ClearAuthorization(); Show("LoginPanel");
                Message("runtime.connectionExpired", true);
                if (!window.IsVisible) { window.Show(); window.WindowState = WindowState.Normal; }
                return;
            }
            if (authorization.IsPermanent) { UI<TextBlock>("RemainingText").Text=T("status.permanent"); return; }
            DateTimeOffset current = DateTimeOffset.UtcNow;
            if (current > lastObservedUtc) lastObservedUtc = current;
            TimeSpan remains = authorization.ExpiresUtc.Value - lastObservedUtc;
            TimeSpan allotted = initialRemaining - elapsed.Elapsed;
            if (allotted < remains) remains = allotted;
            if(remains <= TimeSpan.Zero) { ClearAuthorization(); Show("LoginPanel"); Message("status.expired", true); if(!window.IsVisible) { window.Show(); window.WindowState=WindowState.Normal; } return; }
            // A remainder of one day or more shows days, hours and minutes, e.g. 1.03:05:00 shows
            // 1, 3, 5; a shorter one shows hours, minutes and seconds.
            UI<TextBlock>("RemainingText").Text = remains.Days > 0 ? T("status.days", remains.Days, remains.Hours, remains.Minutes) : T("status.hours", remains.Hours, remains.Minutes, remains.Seconds);
        }
        /// <summary>
        /// Ends the session completely: the countdown, heartbeat and runtime all stop, and the
        /// runtime status goes back to ready.
        /// </summary>
        private void ClearAuthorization() { authorization=null; ticker.Stop(); elapsed.Reset(); StopHeartbeat(); StopRuntime(); runtimeMessageKey="runtime.ready"; RenderRuntime(); }

        /// <summary>
        /// Cancels any in-flight heartbeat and calls ObserveSuccess, the same call a successful
        /// verification makes, so the next session starts the policy from that state.
        /// </summary>
        private void StopHeartbeat()
        {
            heartbeatTimer.Stop();
            sessionCard = "";
            CancellationTokenSource request = heartbeatRequest;
            heartbeatRequest = null;
            if (request != null) request.Cancel();
            heartbeatPolicy.ObserveSuccess();
        }

        /// <summary>
        /// Only one heartbeat runs at a time. UpdateTime runs first and may end an expired session.
        /// The result is ignored if the window closed, the request was cancelled, or the
        /// authorization object was replaced during the await.
        /// </summary>
        private async Task HeartbeatAsync()
        {
            if (closed || authorization == null || heartbeatRequest != null) return;
            UpdateTime();
            if (authorization == null) return;
            AuthorizationInfo currentAuthorization = authorization;
            CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            heartbeatRequest = request;
            try
            {
                AuthorizationInfo updated = await heartbeatApi.VerifyAsync(settings.ServiceUrl, apiKey,
                    sessionCard, device, request.Token);
                if (closed || request.IsCancellationRequested || authorization != currentAuthorization) return;
                UpdateTime();
                if (authorization != currentAuthorization) return;
                // A service that no longer allows repeated verification ends the session, in the
                // same way as at login.
                if (!updated.CanRepeat) throw LauncherException.Localized("runtime.heartbeatUnavailable");
                // A changed expiry rebases both clocks, so the countdown follows the new expiry
                // without a jump from the old stopwatch value.
                if (authorization.ExpiresUtc != updated.ExpiresUtc)
                {
                    authorization.ExpiresUtc = updated.ExpiresUtc;
                    lastObservedUtc = DateTimeOffset.UtcNow > lastObservedUtc ? DateTimeOffset.UtcNow : lastObservedUtc;
                    initialRemaining = authorization.ExpiresUtc.HasValue
                        ? authorization.ExpiresUtc.Value - lastObservedUtc : TimeSpan.Zero;
                    elapsed.Restart();
                }
                heartbeatPolicy.ObserveSuccess();
                RefreshAuthorizationText();
                RenderRuntime();
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                if (closed || request.IsCancellationRequested || authorization != currentAuthorization) return;
                // The policy classifies the failure. A rejection or a non-repeatable answer ends
                // the session. Any other failure keeps it, and UpdateTime ends it only once the
                // grace period expires; meanwhile RenderRuntime shows the reconnecting text.
                HeartbeatFailureKind kind = heartbeatPolicy.ObserveFailure(failure);
                if (kind == HeartbeatFailureKind.Rejected
                    || (failure is LauncherException && ((LauncherException)failure).ResourceKey == "runtime.heartbeatUnavailable"))
                {
                    ClearAuthorization(); Show("LoginPanel"); Error(failure, "runtime.authorizationEnded");
                    if (!window.IsVisible) { window.Show(); window.WindowState = WindowState.Normal; }
                }
                else
                {
                    UpdateTime();
                    RenderRuntime();
                }
            }
            finally
            {
                // StopHeartbeat may already have cleared or replaced the field; only our own
                // request is cleared.
                if (heartbeatRequest == request) heartbeatRequest = null;
                request.Dispose();
            }
        }
        /// <summary>
        /// The generation is bumped first so state events still queued for the old run are
        /// discarded. Then the pending start is cancelled and all run flags and parked diagnostics
        /// are reset.
        /// </summary>
        private void StopRuntime()
        {
            Interlocked.Increment(ref runtimeGeneration);
            CancellationTokenSource request = runtimeRequest;
            runtimeRequest = null;
            if (request != null) request.Cancel();
            runtime.Stop(); entering = false; runtimeStarted = false; hadRuntimeAttempt = false; runtimeExitCode = null;
            pendingDiagnosticGeneration = null; pendingDiagnosticCode = null;
        }
        private void RenderRuntime()
        {
            UI<Button>("EnterButton").Content = T(entering ? "runtime.starting" : runtimeStarted ? "runtime.running" : "ui.enter");
            // Enter is enabled only with an authorization, while idle, not starting, not marked
            // running and with the runtime inactive.
            UI<Button>("EnterButton").IsEnabled = authorization != null && !busy && !entering && !runtimeStarted && !runtime.IsActive;
            // While heartbeat failures persist, the reconnecting text replaces the runtime message
            // and the exit code.
            string message = T(heartbeatPolicy.HasFailures ? "runtime.reconnecting" : runtimeMessageKey);
            if (!heartbeatPolicy.HasFailures && runtimeExitCode.HasValue) message += " " + T("runtime.errorCode", runtimeExitCode.Value);
            UI<TextBlock>("RuntimeStatus").Text = message;
            UI<TextBlock>("RuntimeStatus").Foreground = (Brush)new BrushConverter().ConvertFromString(runtimeStarted ? "#50806A" : "#7E8897");
        }

        private static string RuntimeErrorKey(uint? code, string fallback)
        {
            return StartupRecovery.ErrorKey(code, fallback);
        }

        /// <summary>
        /// Captures the generation and authorization when the event is raised; the queued update
        /// applies only if neither has changed by the time it runs on the dispatcher. Only Failed
        /// and Cancelled are acted on, and only once the runtime reports inactive.
        /// </summary>
        private void OnRuntimeStateChanged(object sender, RuntimeStateEventArgs e)
        {
            if (closed || window.Dispatcher.HasShutdownStarted) return;
            long generation = Interlocked.Read(ref runtimeGeneration);
            AuthorizationInfo eventAuthorization = authorization;
            Action update = () =>
            {
                if (closed || authorization == null || !ReferenceEquals(authorization, eventAuthorization)
                    || Interlocked.Read(ref runtimeGeneration) != generation) return;
                if (e.State == RuntimeState.Failed || e.State == RuntimeState.Cancelled)
                {
                    if (runtime.IsActive) return;
                    // Without a prior start attempt, only a re-render happens.
                    if (hadRuntimeAttempt)
                    {
                        // A cancellation with exit code 45 closes the window instead of returning
                        // to the success panel.
                        if (e.State == RuntimeState.Cancelled && e.ExitCode == 45u)
                        {
                            window.Close();
                            return;
                        }
                        // Only a failure keeps its exit code; a cancellation shows the stopped
                        // text without one.
                        runtimeStarted = false; runtimeExitCode = e.State == RuntimeState.Failed ? e.ExitCode : null;
                        runtimeMessageKey = e.State == RuntimeState.Failed
                            ? RuntimeErrorKey(e.ExitCode, e.ErrorKey) : "runtime.stopped";
                        // The window hidden while the runtime ran comes back when it stops.
                        if (!window.IsVisible) { window.Show(); window.WindowState = WindowState.Normal; }
                        if (e.State == RuntimeState.Failed
                            && e.ExitCode != 1223)
                        {
                            pendingDiagnosticGeneration = generation;
                            pendingDiagnosticCode = e.ExitCode;
                            // While a start is in progress the request stays parked; EnterAsync
                            // passes it on in its finally block.
                            if (!entering) RequestFailureDiagnostics(generation, e.ExitCode);
                        }
                    }
                    RenderRuntime();
                }
            };
            try { window.Dispatcher.BeginInvoke(update); }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Starts the runtime through StartupRecovery, which retries. The continue callback returns
        /// false once the window has closed, the request is cancelled or no longer current, or the
        /// authorization was replaced. The attempt and retry callbacks each bump the generation and
        /// drop parked diagnostics, so events from an abandoned attempt are ignored.
        /// </summary>
        private async Task EnterAsync()
        {
            if (closed || authorization == null || busy || entering || runtimeStarted || runtime.IsActive) return;
            UpdateTime(); if (authorization == null) return;
            AuthorizationInfo currentAuthorization = authorization;
            CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            Interlocked.Increment(ref runtimeGeneration);
            runtimeRequest = request; entering = true; hadRuntimeAttempt=true; runtimeExitCode=null; runtimeMessageKey = "runtime.starting"; RenderRuntime(); Message("", false);
            try
            {
                await StartupRecovery.StartAsync(
                    (token) => runtime.StartAsync(token),
                    () => runtime.IsActive,
                    () =>
                    {
                        // UpdateTime may end an expired session between attempts, so the
                        // authorization is checked again after it.
                        if (closed || request.IsCancellationRequested || authorization != currentAuthorization) return false;
                        UpdateTime();
                        return !closed && !request.IsCancellationRequested && authorization == currentAuthorization
                            && ReferenceEquals(runtimeRequest, request);
                    },
                    (attempt) =>
                    {
                        Interlocked.Increment(ref runtimeGeneration);
                        pendingDiagnosticGeneration = null;
                        pendingDiagnosticCode = null;
                        runtimeExitCode = null;
                        runtimeMessageKey = "runtime.starting";
                        RenderRuntime();
                    },
                    (failure) =>
                    {
                        Interlocked.Increment(ref runtimeGeneration);
                        pendingDiagnosticGeneration = null;
                        pendingDiagnosticCode = null;
                        StartupLog.RecordRetry(failure.DiagnosticId);
                        runtimeExitCode = null;
                        runtimeMessageKey = "runtime.recovering";
                        RenderRuntime();
                    },
                    request.Token);
                if (closed || request.IsCancellationRequested || authorization != currentAuthorization) return;
                UpdateTime(); if (authorization != currentAuthorization) return;
                // Running state comes from the runtime itself. A start that returns without an
                // active runtime shows stopped, unless a state event has already set a failure
                // text, which is kept.
                runtimeStarted = runtime.IsActive;
                if (runtimeStarted) runtimeMessageKey = "runtime.active";
                else if (runtimeMessageKey == "runtime.starting") runtimeMessageKey = "runtime.stopped";
                // The window is hidden only while the runtime is active. It is shown again when the
                // runtime stops (OnRuntimeStateChanged) or the authorization ends (UpdateTime).
                if (runtimeStarted) window.Hide();
            }
            catch (OperationCanceledException) { }
            catch (RuntimeStartException exception)
            {
                // Failures are shown and reported only if this start is still the one the user is
                // waiting for.
                if (!closed && !request.IsCancellationRequested && authorization == currentAuthorization)
                {
                    runtimeExitCode = exception.ExitCode;
                    runtimeMessageKey = RuntimeErrorKey(exception.ExitCode, exception.ErrorKey);
                    RequestFailureDiagnostics(Interlocked.Read(ref runtimeGeneration), exception.ExitCode);
                }
            }
            catch
            {
                // Any other exception has no exit code and shows the generic start failure.
                if (!closed && !request.IsCancellationRequested && authorization == currentAuthorization)
                {
                    runtimeExitCode = null; runtimeMessageKey = "runtime.startFailed";
                    RequestFailureDiagnostics(Interlocked.Read(ref runtimeGeneration), null);
                }
            }
            finally
            {
                // StopRuntime clears runtimeRequest when it cancels a start, so a superseded start
                // leaves the flags alone. A failure parked during the start is passed on here, and
                // RequestFailureDiagnostics still checks its generation.
                if (runtimeRequest == request)
                {
                    runtimeRequest = null; entering = false;
                    if (pendingDiagnosticGeneration.HasValue)
                        RequestFailureDiagnostics(pendingDiagnosticGeneration.Value,
                            pendingDiagnosticCode);
                    if (!closed) RenderRuntime();
                }
                request.Dispose();
            }
        }
        /// <summary>
        /// Locks or unlocks every input; the runtime button is re-rendered because its enabled
        /// state also depends on busy.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            foreach (string id in new[] { "LoginButton", "SettingsButton", "SaveButton", "HealthButton", "BackButton", "SwitchButton" }) UI<Button>(id).IsEnabled = !value;
            UI<TextBox>("CardBox").IsEnabled=!value; UI<TextBox>("ServerBox").IsEnabled=!value; UI<PasswordBox>("ApiKeyBox").IsEnabled=!value; UI<CheckBox>("RememberBox").IsEnabled=!value;
            UI<Button>("LoginButton").Content=T(value ? "status.loginBusy" : "ui.login");
            UI<Button>("HealthButton").Content=T(value ? "status.healthBusy" : "ui.health");
            RenderRuntime();
        }
        /// <summary>
        /// An empty key hides the box. Error messages stay until replaced, while other non-empty
        /// messages hide after the three-second notice timer. Key and arguments are stored for
        /// re-localization.
        /// </summary>
        private void Message(string key, bool error, params object[] arguments)
        {
            noticeTimer.Stop(); messageKey = key; messageArguments = arguments;
            string text = key.Length == 0 ? "" : T(key, arguments);
            UI<TextBlock>("StatusText").Text=text; UI<TextBlock>("StatusText").Foreground = (Brush)new BrushConverter().ConvertFromString(error ? "#B44B4B" : "#737984"); UI<Border>("MessageBox").Background = (Brush)new BrushConverter().ConvertFromString(error ? "#FFF3F2" : "#F7F8FA"); UI<Border>("MessageBox").Visibility=string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            if(!error && !string.IsNullOrWhiteSpace(text)) noticeTimer.Start();
        }
    }
}
