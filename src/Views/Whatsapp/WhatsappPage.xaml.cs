/*
 * Code-behind for a WPF page that sends WhatsApp messages to guests drawn from the booking
 * database, an imported file or quick entry, keeps a local chat inbox, and controls the shared
 * webhook listener and tunnel. Recipients flow from LoadRecipients, ImportCsvFile or quick add
 * into _allRecipients. ApplyFilter copies the rows that match the search into the bound
 * _filteredRecipients, and the send handlers fill FormatMessage placeholders per recipient before
 * opening wa.me or posting through SendViaApiGatewayAsync. Sent, synced and manually recorded
 * messages are added to the static _chatHistory, saved to a JSON file and regrouped into the
 * conversation list. Events from WhatsappWebhookService.Instance arrive off the UI thread and are
 * marshalled with Dispatcher.Invoke; the constructor subscribes to them and Unloaded unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Rooms.Data;
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Services;

namespace Rooms.Views.Whatsapp
{
    public partial class WhatsappPage : Page
    {
        /// <summary>
        /// The verify token used while the setting is blank; start-up's listener uses it too.
        /// </summary>
        public const string DefaultVerifyToken = "jalsazo_secret_token_2026";

        /// <summary>
        /// Snapshot of the application settings. Many handlers replace it with a fresh
        /// SettingsManager.Load() before reading or writing, so methods that don't reload see
        /// whatever was loaded last.
        /// </summary>
        private AppSettings _settings = new AppSettings();
        /// <summary>
        /// Every recipient for the current audience, before the search filter. It is cleared on
        /// each database reload or file import, and quick-added contacts are inserted at index 0.
        /// </summary>
        private readonly List<WhatsappRecipientViewModel> _allRecipients = new List<WhatsappRecipientViewModel>();
        /// <summary>
        /// Bound to DgGuests. Holds only the rows that pass the search box, and selection counts,
        /// the preview and bulk send all read from this list rather than _allRecipients.
        /// </summary>
        private readonly ObservableCollection<WhatsappRecipientViewModel> _filteredRecipients = new ObservableCollection<WhatsappRecipientViewModel>();
        /// <summary>
        /// Dispatch log shown in DgLogs, newest entry first. It lives only in memory and is emptied
        /// by BtnClearLogs_Click.
        /// </summary>
        private readonly ObservableCollection<WhatsappLogItem> _dispatchLogs = new ObservableCollection<WhatsappLogItem>();

        // Local Chat History File
        private static bool _chatHistoryFileUnreadable;
        /// <summary>
        /// JSON file for the inbox, under the per-user local application data folder;
        /// SaveChatHistoryToFile creates the folder on demand.
        /// </summary>
        private static readonly string ChatHistoryFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoomsBookingManager", "whatsapp_chats.json");
        /// <summary>
        /// Static, so every page instance shares one inbox in memory. LoadChatHistoryFromFile
        /// replaces the whole list when the file can be read, and message Ids are taken from its
        /// Count.
        /// </summary>
        private static List<WhatsappChatMessage> _chatHistory = new List<WhatsappChatMessage>();
        /// <summary>
        /// Normalized phone of the conversation open in the chat pane; empty means none. Incoming
        /// events, sends and clears reload the message pane only when their phone matches it.
        /// </summary>
        private string _activeChatPhone = string.Empty;
        /// <summary>
        /// Created by InitAutoSyncTimer. Started and stopped by Loaded, Unloaded and the auto-sync
        /// checkbox.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _autoSyncTimer;
        /// <summary>
        /// Editing copy of the bot rules for the modal grid. Rows are copied in
        /// BtnOpenBotRules_Click, so grid edits reach settings only through BtnSaveBotRules_Click.
        /// </summary>
        private readonly ObservableCollection<WhatsappAutoReplyRule> _observableBotRules = new ObservableCollection<WhatsappAutoReplyRule>();

        public WhatsappPage()
        {
            // Must run first: the named controls used by every loader below are null until the
            // XAML is loaded.
            InitializeComponent();
            // Loaded before the UI loaders because LoadConfigSettings and InitWebhookListener read
            // _settings without reloading it.
            _settings = SettingsManager.Load();

            // Bind Data Sources
            DgGuests.ItemsSource = _filteredRecipients;
            // Bound before anything is loaded, so rows added by LoadRecipients and LogDispatch
            // appear without rebinding.
            DgLogs.ItemsSource = _dispatchLogs;

            // Initialize UI Dashboard Elements
            UpdateConnectionStatusPill();
            LoadConfigSettings();
            LoadTemplates();
            // With the audience combo at its initial index (0 if the combo is null), this lists
            // checked-in guests.
            LoadRecipients();
            // The file must be read before RefreshConversationsList, because the conversation list
            // is built purely from _chatHistory.
            LoadChatHistoryFromFile();
            RefreshConversationsList();

            // Start Auto-Sync Timer for real-time incoming messages
            InitAutoSyncTimer();

            // Boot live 24-hour C# Webhook Receiver Service
            InitWebhookListener();
            // Runs even when InitWebhookListener already refreshed the status, so the listener,
            // bot and tunnel badges are filled in on every construction.
            UpdateLiveEngineStatusUI();

            // Subscribe to live real-time events from C# Webhook Service
            WhatsappWebhookService.Instance.OnMessageReceived += HandleServiceMessageReceived;
            WhatsappWebhookService.Instance.OnBotReplied += HandleServiceBotReplied;
            WhatsappWebhookService.Instance.OnTunnelStatusChanged += HandleServiceTunnelStatusChanged;

            // Stops the 20-second polling and detaches from the singleton's events when the page
            // leaves the visual tree.
            Unloaded += (s, e) =>
            {
                _autoSyncTimer?.Stop();
                WhatsappWebhookService.Instance.OnMessageReceived -= HandleServiceMessageReceived;
                WhatsappWebhookService.Instance.OnBotReplied -= HandleServiceBotReplied;
                WhatsappWebhookService.Instance.OnTunnelStatusChanged -= HandleServiceTunnelStatusChanged;
            };
            // Restarts polling when the page is shown again after Unloaded stopped it. The tick
            // handler still checks ChkAutoSync, so starting here does not bypass the checkbox.
            Loaded += (s, e) => _autoSyncTimer?.Start();
        }

        /// <summary>
        /// Applies the saved listener settings once at construction. A port of zero or less falls
        /// back to 5055, and a blank verify token falls back to DefaultVerifyToken.
        /// </summary>
        private void InitWebhookListener()
        {
            int savedPort = _settings.WhatsappWebhookPort > 0 ? _settings.WhatsappWebhookPort : 5055;
            string token = !string.IsNullOrWhiteSpace(_settings.WhatsappWebhookVerifyToken) ? _settings.WhatsappWebhookVerifyToken : DefaultVerifyToken;

            // Auto-start listener if flag is enabled
            if (_settings.WhatsappWebhookAutoStart)
            {
                // If the singleton is already listening (for example, started at application
                // start-up), it is not restarted; the badge only reflects the running state.
                if (!WhatsappWebhookService.Instance.IsListening)
                {
                    StartWebhookListener(savedPort, token);
                }
                else
                {
                    UpdateWebhookStatusUI(true, savedPort);
                    UpdateLiveEngineStatusUI();
                }
            }
            else
            {
                // Without auto-start the badge is set to stopped with the saved port;
                // UpdateLiveEngineStatusUI still reads the service's actual IsListening for the
                // live engine panel.
                UpdateWebhookStatusUI(false, savedPort);
                UpdateLiveEngineStatusUI();
            }
        }

        /// <summary>
        /// Sets up polling of the UltraMsg inbox. A DispatcherTimer ticks on the UI thread, so the
        /// async handler can update controls directly after each await.
        /// </summary>
        private void InitAutoSyncTimer()
        {
            _autoSyncTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(20) // Poll UltraMsg API every 20 seconds
            };
            // Each tick syncs silently, with no message boxes, and only while the auto-sync
            // checkbox is ticked; an unticked box makes the tick do nothing.
            _autoSyncTimer.Tick += async (s, e) =>
            {
                if (ChkAutoSync != null && ChkAutoSync.IsChecked == true)
                {
                    await SyncIncomingMessagesFromGatewayAsync(true);
                }
            };
            // Started immediately so polling begins at construction; ChkAutoSync_Checked and
            // ChkAutoSync_Unchecked start and stop it later.
            _autoSyncTimer.Start();
        }

        /// <summary>
        /// Turns any typed phone into a digits-only number with a country code. Example: "0 98000
        /// 00000" has 11 digits starting with 0, becomes "9800000000", then gets "91" prepended to
        /// give "919800000000". A null or blank input, or one with no digits, returns an empty
        /// string.
        /// </summary>
        public static string NormalizePhoneNumber(string phone, string defaultCountryCode = "+91")
        {
            if (string.IsNullOrWhiteSpace(phone)) return "";

            // Strip all non-digit characters
            string digits = new string(phone.Trim().Where(char.IsDigit).ToArray());
            // Input such as "+" or "ext." has no digits and ends here with an empty result, which
            // callers treat as invalid.
            if (string.IsNullOrEmpty(digits)) return "";

            // Handle double-zero international prefix (e.g. 0091 or 009199...)
            if (digits.StartsWith("00") && digits.Length > 4)
            {
                // A leading "00" is dropped only when more than four digits exist, so "0044..."
                // becomes "44..." while a short "0012" is kept as it is.
                digits = digits.Substring(2);
            }
            // Handle single-zero prefix (e.g. 09876543210 -> 9876543210)
            else if (digits.StartsWith("0") && digits.Length == 11)
            {
                // Only an 11-digit number with a leading zero loses that zero; other lengths
                // starting with 0 are left alone.
                digits = digits.Substring(1);
            }

            // Clean default country code prefix (e.g. "+91" -> "91")
            string defaultCodeDigits = new string((defaultCountryCode ?? "+91").Where(char.IsDigit).ToArray());
            // A null, blank or non-numeric default country code falls back to "91".
            if (string.IsNullOrEmpty(defaultCodeDigits)) defaultCodeDigits = "91";

            // If user typed a 10-digit Indian mobile number, automatically prepend country code
            if (digits.Length == 10)
            {
                // Only exactly 10 digits get the country code prepended. Any other length, such as
                // 7 or 13 digits, is returned unchanged, and callers reject results shorter than
                // 10 with their own Length check.
                return defaultCodeDigits + digits;
            }

            // If already includes country code or is international format, keep it
            return digits;
        }

        /// <summary>
        /// Display form of a phone for labels and message boxes. Example: "919800000000" (12 digits
        /// starting with 91) becomes "+91 98000 00000". Any other result just gets a "+" prefix, so
        /// an empty input shows as "+".
        /// </summary>
        public static string FormatDisplayPhone(string rawPhone, string defaultCountryCode = "+91")
        {
            string normalized = NormalizePhoneNumber(rawPhone, defaultCountryCode);
            // The 5 + 5 split after the "91" assumes a 12-digit number; shorter or longer numbers
            // skip this branch.
            if (normalized.Length == 12 && normalized.StartsWith("91"))
            {
                return "+91 " + normalized.Substring(2, 5) + " " + normalized.Substring(7);
            }
            // Numbers from other countries are shown without grouping, for example "+4420..."
            // stays one run of digits.
            return "+" + normalized;
        }

        /// <summary>
        /// Paints the provider pill from the saved provider and moves the send-mode combo to match:
        /// UltraMsg selects index 2, Meta and Twilio select index 1, and anything else selects
        /// index 0 (Direct Web). Returns early while the label is not yet created.
        /// </summary>
        private void UpdateConnectionStatusPill()
        {
            if (TxtActiveProviderLabel == null) return;
            // Reloads settings, so calling this also refreshes _settings for every later method
            // that does not reload.
            _settings = SettingsManager.Load();

            string provider = _settings.WhatsappApiProvider ?? "DirectWeb";
            // A null provider counts as "DirectWeb", which lands in the default branch.
            switch (provider)
            {
                case "UltraMsg":
                    TxtActiveProviderLabel.Text = "UltraMsg QR Gateway Active";
                    TxtStatusDot.Text = "🟢 ";
                    BdrConnectionStatusPill.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#ECFDF5");
                    BdrConnectionStatusPill.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#10B981");
                    TxtActiveProviderLabel.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#047857");
                    // Changing SelectedIndex raises CmbSendMode_SelectionChanged, which rewrites
                    // the send-mode hint text to match.
                    if (CmbSendMode != null) CmbSendMode.SelectedIndex = 2;
                    break;
                case "MetaCloudAPI":
                    TxtActiveProviderLabel.Text = "Meta WhatsApp Cloud API Active";
                    TxtStatusDot.Text = "🟢 ";
                    BdrConnectionStatusPill.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#EFF6FF");
                    BdrConnectionStatusPill.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#3B82F6");
                    TxtActiveProviderLabel.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#1D4ED8");
                    if (CmbSendMode != null) CmbSendMode.SelectedIndex = 1;
                    break;
                // Twilio selects send-mode index 1, which the send handlers treat as MetaCloudAPI,
                // since they map only index 2 to UltraMsg.
                case "Twilio":
                    TxtActiveProviderLabel.Text = "Twilio WhatsApp Gateway Active";
                    TxtStatusDot.Text = "🟢 ";
                    BdrConnectionStatusPill.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FEF2F2");
                    BdrConnectionStatusPill.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#EF4444");
                    TxtActiveProviderLabel.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B91C1C");
                    if (CmbSendMode != null) CmbSendMode.SelectedIndex = 1;
                    break;
                default:
                    TxtActiveProviderLabel.Text = "Direct WhatsApp Web / Desktop (wa.me)";
                    TxtStatusDot.Text = "🌐 ";
                    BdrConnectionStatusPill.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F8FAFC");
                    BdrConnectionStatusPill.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#64748B");
                    TxtActiveProviderLabel.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#334155");
                    if (CmbSendMode != null) CmbSendMode.SelectedIndex = 0;
                    break;
            }
        }

        /// <summary>
        /// Fills the Gateway Setup tab from _settings. The provider combo here uses its own order:
        /// 0 DirectWeb, 1 UltraMsg, 2 MetaCloudAPI, 3 Twilio. BtnSaveConfig_Click must use the same
        /// mapping.
        /// </summary>
        private void LoadConfigSettings()
        {
            // Guards against calls before the XAML has created the config controls.
            if (CmbConfigProvider == null) return;

            string provider = _settings.WhatsappApiProvider ?? "DirectWeb";
            switch (provider)
            {
                case "UltraMsg": CmbConfigProvider.SelectedIndex = 1; break;
                case "MetaCloudAPI": CmbConfigProvider.SelectedIndex = 2; break;
                case "Twilio": CmbConfigProvider.SelectedIndex = 3; break;
                default: CmbConfigProvider.SelectedIndex = 0; break;
            }

            if (TxtConfigCountryCode != null) TxtConfigCountryCode.Text = _settings.WhatsappDefaultCountryCode ?? "+91";
            if (TxtConfigApiKey != null) TxtConfigApiKey.Text = _settings.WhatsappApiKey ?? "";
            if (TxtConfigInstanceId != null) TxtConfigInstanceId.Text = _settings.WhatsappInstanceId ?? "";
            if (TxtConfigMetaTemplate != null) TxtConfigMetaTemplate.Text = _settings.WhatsappMetaTemplateName ?? "hello_world";
            if (TxtConfigMetaLang != null) TxtConfigMetaLang.Text = _settings.WhatsappMetaLanguageCode ?? "en_US";

            // Shows 5055 when no port is saved, so saving the form unchanged writes 5055 into the
            // settings.
            if (TxtWebhookPort != null) TxtWebhookPort.Text = (_settings.WhatsappWebhookPort > 0 ? _settings.WhatsappWebhookPort : 5055).ToString();
            // A blank saved token is shown as DefaultVerifyToken, so saving the form unchanged
            // stores that default explicitly.
            if (TxtWebhookVerifyToken != null) TxtWebhookVerifyToken.Text = !string.IsNullOrWhiteSpace(_settings.WhatsappWebhookVerifyToken) ? _settings.WhatsappWebhookVerifyToken : DefaultVerifyToken;
            if (PwdWebhookAppSecret != null) PwdWebhookAppSecret.Password = _settings.WhatsappWebhookAppSecret ?? "";
        }

        private void BtnQuickOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            if (TabGatewayConfig != null && TcMainWhatsapp != null)
            {
                TcMainWhatsapp.SelectedItem = TabGatewayConfig;
            }
        }

        /// <summary>
        /// Writes the Gateway Setup form into settings. It does not restart the webhook listener,
        /// so a new port or token takes effect only on the next start.
        /// </summary>
        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reloads first so settings edited elsewhere, such as templates and bot rules, are
                // kept; only the fields assigned below are overwritten.
                _settings = SettingsManager.Load();
                switch (CmbConfigProvider.SelectedIndex)
                {
                    case 1: _settings.WhatsappApiProvider = "UltraMsg"; break;
                    case 2: _settings.WhatsappApiProvider = "MetaCloudAPI"; break;
                    case 3: _settings.WhatsappApiProvider = "Twilio"; break;
                    default: _settings.WhatsappApiProvider = "DirectWeb"; break;
                }

                _settings.WhatsappDefaultCountryCode = TxtConfigCountryCode.Text.Trim();
                _settings.WhatsappApiKey = TxtConfigApiKey.Text.Trim();
                _settings.WhatsappInstanceId = TxtConfigInstanceId.Text.Trim();
                _settings.WhatsappMetaTemplateName = TxtConfigMetaTemplate.Text.Trim();
                _settings.WhatsappMetaLanguageCode = TxtConfigMetaLang.Text.Trim();
                // A port that does not parse as an integer leaves the previously saved port in
                // place instead of failing the save.
                if (int.TryParse(TxtWebhookPort?.Text?.Trim(), out int webhookPort))
                {
                    _settings.WhatsappWebhookPort = webhookPort;
                }
                // The TextBox gives "" rather than null when empty, so a blank box saves an empty
                // token; readers then fall back to DefaultVerifyToken through their
                // IsNullOrWhiteSpace checks.
                _settings.WhatsappWebhookVerifyToken = TxtWebhookVerifyToken?.Text?.Trim() ?? DefaultVerifyToken;
                // A missing password box leaves the secret null.
                _settings.WhatsappWebhookAppSecret = PwdWebhookAppSecret?.Password.Trim();

                // Any exception here or above is caught and reported, and the provider pill is
                // refreshed only after a successful save.
                SettingsManager.Save(_settings);

                UpdateConnectionStatusPill();
                MessageBox.Show(
                    "✅ WhatsApp Gateway Configuration saved successfully!",
                    "Settings Saved",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to save settings: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts the singleton listener, then sets the badge from IsListening after the call, so a
        /// start that failed shows "Webhook Stopped" instead of the requested port.
        /// </summary>
        private void StartWebhookListener(int port, string verifyToken)
        {
            WhatsappWebhookService.Instance.StartListener(port, verifyToken);
            // Reads IsListening rather than assuming success, so the badge follows what the
            // service actually did.
            UpdateWebhookStatusUI(WhatsappWebhookService.Instance.IsListening, port);
            UpdateLiveEngineStatusUI();
        }

        /// <summary>
        /// Stops the listener. The badge names the saved port (or 5055), not the port the service
        /// was running on.
        /// </summary>
        private void StopWebhookListener()
        {
            WhatsappWebhookService.Instance.StopListener();
            int savedPort = _settings.WhatsappWebhookPort > 0 ? _settings.WhatsappWebhookPort : 5055;
            UpdateWebhookStatusUI(false, savedPort);
            UpdateLiveEngineStatusUI();
        }

        /// <summary>
        /// Sets the webhook badge text and colours for the running or stopped state. Returns early
        /// until both badge controls exist.
        /// </summary>
        private void UpdateWebhookStatusUI(bool isRunning, int port)
        {
            if (TxtWebhookStatusBadge == null || BdrWebhookStatusBadge == null) return;

            if (isRunning)
            {
                TxtWebhookStatusBadge.Text = $"🟢 Webhook Active on Port {port}";
                TxtWebhookStatusBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#047857");
                BdrWebhookStatusBadge.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#ECFDF5");
                BdrWebhookStatusBadge.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#10B981");
            }
            else
            {
                TxtWebhookStatusBadge.Text = "🔴 Webhook Stopped";
                TxtWebhookStatusBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B91C1C");
                BdrWebhookStatusBadge.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FEF2F2");
                BdrWebhookStatusBadge.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#EF4444");
            }
        }

        /// <summary>
        /// Refreshes the live-engine strip in three independent sections: listener, bot and tunnel.
        /// Each section is skipped when its control is missing, so one absent control does not
        /// block the others.
        /// </summary>
        private void UpdateLiveEngineStatusUI()
        {
            // 1. Listener Status
            if (TxtListenerStatusText != null)
            {
                // A port reported as zero or less is shown as 5055.
                bool isRunning = WhatsappWebhookService.Instance.IsListening;
                int port = WhatsappWebhookService.Instance.ListeningPort > 0 ? WhatsappWebhookService.Instance.ListeningPort : 5055;
                TxtListenerStatusText.Text = isRunning ? $"Live Receiver Active (Port {port})" : "Live Receiver Stopped";
                TxtListenerDot.Text = isRunning ? "🟢 " : "🔴 ";
                TxtListenerStatusText.Foreground = isRunning
                    ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#047857")
                    : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B91C1C");
            }

            // 2. Bot Status
            if (TxtBotStatusText != null)
            {
                // Reloads settings to read the bot flag, which also replaces _settings as a side
                // effect.
                _settings = SettingsManager.Load();
                bool isActive = _settings.WhatsappAutoReplyEnabled;
                TxtBotStatusText.Text = isActive ? "Auto-Reply Bot: ON" : "Auto-Reply Bot: OFF";
                TxtBotStatusText.Foreground = isActive
                    ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#1D4ED8")
                    : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#64748B");
            }

            // 3. Tunnel Status
            if (TxtLiveTunnelText != null)
            {
                // Tunnel text has three states: URL known, tunnel process running but URL not yet
                // reported ("Starting..."), or offline. The badge is made visible in all three.
                string tunnelUrl = WhatsappWebhookService.Instance.PublicTunnelUrl;
                if (!string.IsNullOrWhiteSpace(tunnelUrl))
                {
                    TxtLiveTunnelText.Text = $"Tunnel: {tunnelUrl}";
                    if (BdrLiveTunnelBadge != null) BdrLiveTunnelBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    if (WhatsappWebhookService.Instance.IsTunnelRunning)
                    {
                        TxtLiveTunnelText.Text = "Tunnel: Starting...";
                        if (BdrLiveTunnelBadge != null) BdrLiveTunnelBadge.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        TxtLiveTunnelText.Text = "Tunnel: Offline (Click 1-Click Tunnel)";
                        if (BdrLiveTunnelBadge != null) BdrLiveTunnelBadge.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the service records an incoming message. Dispatcher.Invoke moves the work to
        /// the UI thread and blocks the service's thread until it is done.
        /// </summary>
        private void HandleServiceMessageReceived(WhatsappIncomingMessageEventArgs e)
        {
            // The file is reread so the page shows what it now holds, and the search box text is
            // reapplied when rebuilding the list.
            Dispatcher.Invoke(() =>
            {
                LoadChatHistoryFromFile();
                RefreshConversationsList(TxtSearchChat?.Text?.Trim() ?? "");

                // An exact string comparison, so the service's phone must be in the same
                // normalized form as _activeChatPhone for the open thread to refresh.
                if (_activeChatPhone == e.CustomerPhone)
                {
                    LoadActiveChatMessages(_activeChatPhone);
                }
            });
        }

        /// <summary>
        /// Same refresh as an incoming message, triggered when the service's bot sends a reply.
        /// </summary>
        private void HandleServiceBotReplied(WhatsappBotReplyEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                LoadChatHistoryFromFile();
                RefreshConversationsList(TxtSearchChat?.Text?.Trim() ?? "");

                if (_activeChatPhone == e.CustomerPhone)
                {
                    LoadActiveChatMessages(_activeChatPhone);
                }
            });
        }

        /// <summary>
        /// Updates the live strip whenever the tunnel starts or stops. The URL box and Stop button
        /// are shown when a non-empty URL arrives; an empty URL leaves their visibility unchanged.
        /// </summary>
        private void HandleServiceTunnelStatusChanged(bool isRunning, string url)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateLiveEngineStatusUI();
                // Only a non-blank URL is shown; a stopped tunnel does not blank the existing text
                // here.
                if (TxtPublicTunnelUrl != null && !string.IsNullOrWhiteSpace(url))
                {
                    TxtPublicTunnelUrl.Text = url;
                    if (BdrPublicTunnelUrl != null) BdrPublicTunnelUrl.Visibility = Visibility.Visible;
                    if (BtnStopCloudflare != null) BtnStopCloudflare.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Starts the listener with the values currently typed on the form, not the saved settings.
        /// A non-numeric port becomes 5055, and a blank token box passes "" on to the service.
        /// </summary>
        private void BtnStartWebhook_Click(object sender, RoutedEventArgs e)
        {
            // Invalid or empty port text falls back to 5055.
            int port = int.TryParse(TxtWebhookPort?.Text?.Trim(), out int p) ? p : 5055;
            string token = TxtWebhookVerifyToken?.Text?.Trim() ?? DefaultVerifyToken;

            StartWebhookListener(port, token);
            MessageBox.Show($"Webhook listener started on port {port}!\n\nPrefixes: http://localhost:{port}/ and http://localhost:{port}/webhook/\n\nNow open your tunnel and verify in Meta Console.", "Webhook Active", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnStopWebhook_Click(object sender, RoutedEventArgs e)
        {
            StopWebhookListener();
            MessageBox.Show("Webhook listener has been stopped.", "Webhook Stopped", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Toggles the Cloudflare tunnel from the saved settings rather than the form. Stopping
        /// refreshes the status at once; starting also starts the listener so the tunnel has a
        /// local port to forward to.
        /// </summary>
        private void BtnToggleCloudflare_Click(object sender, RoutedEventArgs e)
        {
            if (WhatsappWebhookService.Instance.IsTunnelRunning)
            {
                WhatsappWebhookService.Instance.StopTunnel();
                UpdateLiveEngineStatusUI();
                MessageBox.Show("Cloudflare Tunnel has been stopped.", "Tunnel Stopped", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Same fallbacks as InitWebhookListener: port 5055 when unset, DefaultVerifyToken
                // when blank.
                int port = _settings.WhatsappWebhookPort > 0 ? _settings.WhatsappWebhookPort : 5055;
                string token = !string.IsNullOrWhiteSpace(_settings.WhatsappWebhookVerifyToken) ? _settings.WhatsappWebhookVerifyToken : DefaultVerifyToken;

                // The listener starts before the tunnel, so requests arriving through the tunnel
                // find something listening on the port.
                StartWebhookListener(port, token);
                // The tunnel reports its public URL asynchronously; until then PublicTunnelUrl is
                // empty.
                WhatsappWebhookService.Instance.StartTunnel(port);
                UpdateLiveEngineStatusUI();

                // Refresh UI after tunnel outputs URL
                System.Threading.Tasks.Task.Delay(3500).ContinueWith(_ =>
                {
                    // Runs once on a thread-pool continuation after 3.5 seconds, so it goes back
                    // through the Dispatcher. If no URL has arrived by then, no dialog appears;
                    // the strip still updates later through HandleServiceTunnelStatusChanged.
                    Dispatcher.Invoke(() =>
                    {
                        UpdateLiveEngineStatusUI();
                        if (!string.IsNullOrWhiteSpace(WhatsappWebhookService.Instance.PublicTunnelUrl))
                        {
                            // Clipboard failures are ignored so the instructions dialog still
                            // appears.
                            try { Clipboard.SetText(WhatsappWebhookService.Instance.PublicTunnelUrl); } catch { }
                            MessageBox.Show($"✅ Free Cloudflare Tunnel is LIVE!\n\nWebhook URL copied to clipboard:\n{WhatsappWebhookService.Instance.PublicTunnelUrl}\n\n1. Paste this Callback URL into Meta Developer Console\n2. Enter Verify Token: {token}\n3. Click 'Verify and save'.", "Cloudflare Tunnel Live", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Like the toggle's start branch, but takes the port and token from the form. A
        /// non-numeric port becomes 5055.
        /// </summary>
        private void BtnStartCloudflare_Click(object sender, RoutedEventArgs e)
        {
            int port = int.TryParse(TxtWebhookPort?.Text?.Trim(), out int p) ? p : 5055;
            string token = TxtWebhookVerifyToken?.Text?.Trim() ?? DefaultVerifyToken;

            StartWebhookListener(port, token);
            WhatsappWebhookService.Instance.StartTunnel(port);
            UpdateLiveEngineStatusUI();

            // Refresh UI after tunnel outputs URL
            System.Threading.Tasks.Task.Delay(3500).ContinueWith(_ =>
            {
                // Single delayed check after 3.5 seconds on a thread-pool continuation, marshalled
                // back to the UI thread through the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    UpdateLiveEngineStatusUI();
                    if (!string.IsNullOrWhiteSpace(WhatsappWebhookService.Instance.PublicTunnelUrl))
                    {
                        try { Clipboard.SetText(WhatsappWebhookService.Instance.PublicTunnelUrl); } catch { }
                        MessageBox.Show($"✅ Free Cloudflare Tunnel is LIVE!\n\nWebhook URL copied to clipboard:\n{WhatsappWebhookService.Instance.PublicTunnelUrl}\n\n1. Paste this Callback URL into Meta Developer Console\n2. Enter Verify Token: {token}\n3. Click 'Verify and save'.", "Cloudflare Tunnel Live", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                });
            });
        }

        /// <summary>
        /// Stops the tunnel and hides the URL box and Stop button; the listener itself keeps
        /// running.
        /// </summary>
        private void BtnStopCloudflare_Click(object sender, RoutedEventArgs e)
        {
            WhatsappWebhookService.Instance.StopTunnel();
            UpdateLiveEngineStatusUI();
            if (BdrPublicTunnelUrl != null) BdrPublicTunnelUrl.Visibility = Visibility.Collapsed;
            if (BtnStopCloudflare != null) BtnStopCloudflare.Visibility = Visibility.Collapsed;
            MessageBox.Show("Cloudflare Tunnel has been stopped.", "Tunnel Stopped", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Copies the live tunnel URL reported by the service and shows setup steps. The token in
        /// the dialog is the raw saved setting, not the default used when that setting is blank.
        /// </summary>
        private void BtnCopyLiveTunnelUrl_Click(object sender, RoutedEventArgs e)
        {
            string url = WhatsappWebhookService.Instance.PublicTunnelUrl;
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    Clipboard.SetText(url);
                    // The whole copy-and-show block sits in one try, so a clipboard failure also
                    // suppresses the dialog.
                    MessageBox.Show($"✅ Webhook Callback URL copied to clipboard:\n\n{url}\n\n1. Go to Meta Developer Console > WhatsApp > Configuration\n2. Click Edit next to Webhook URL\n3. Paste this Callback URL\n4. Enter Verify Token: {_settings.WhatsappWebhookVerifyToken}\n5. Click 'Verify and save'.", "URL Copied", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch { }
            }
            else
            {
                MessageBox.Show("Tunnel is not running yet. Click '1-Click Tunnel' to start it.", "Tunnel Inactive", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the bot rules editor loaded from freshly read settings.
        /// </summary>
        private void BtnOpenBotRules_Click(object sender, RoutedEventArgs e)
        {
            _settings = SettingsManager.Load();
            ChkModalBotEnabled.IsChecked = _settings.WhatsappAutoReplyEnabled;
            TxtModalBotGreeting.Text = _settings.WhatsappAutoReplyGreeting ?? "";

            // Rules are copied field by field into new objects, so edits in the grid do not touch
            // the loaded settings until they are saved, and Cancel discards them.
            _observableBotRules.Clear();
            if (_settings.WhatsappAutoReplyRules != null)
            {
                foreach (var rule in _settings.WhatsappAutoReplyRules)
                {
                    _observableBotRules.Add(new WhatsappAutoReplyRule
                    {
                        Keyword = rule.Keyword,
                        ResponseMessage = rule.ResponseMessage,
                        IsEnabled = rule.IsEnabled
                    });
                }
            }
            // ItemsSource is set on every open; it is the same collection each time, repopulated
            // just above.
            DgBotRules.ItemsSource = _observableBotRules;
            OpenModal(ModalBotRules);
        }

        /// <summary>
        /// Adds an enabled placeholder rule to the editing copy; it is saved only with the rest of
        /// the grid.
        /// </summary>
        private void BtnAddBotRule_Click(object sender, RoutedEventArgs e)
        {
            _observableBotRules.Add(new WhatsappAutoReplyRule
            {
                Keyword = "keyword, trigger",
                ResponseMessage = "Enter your automated response text here...",
                IsEnabled = true
            });
        }

        /// <summary>
        /// Removes the selected rule from the editing copy only; settings change on save.
        /// </summary>
        private void BtnDeleteBotRule_Click(object sender, RoutedEventArgs e)
        {
            if (DgBotRules.SelectedItem is WhatsappAutoReplyRule selected)
            {
                _observableBotRules.Remove(selected);
            }
            else
            {
                MessageBox.Show("Please select a rule from the table to remove.", "Select Rule", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Writes the modal's enabled flag, greeting and rules to settings. It reloads first so the
        /// other settings are preserved, and refreshes the bot badge afterwards.
        /// </summary>
        private void BtnSaveBotRules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _settings = SettingsManager.Load();
                _settings.WhatsappAutoReplyEnabled = ChkModalBotEnabled.IsChecked == true;
                _settings.WhatsappAutoReplyGreeting = TxtModalBotGreeting.Text.Trim();
                // ToList copies the list but not the rule objects, so the saved settings hold the
                // same instances the grid edited.
                _settings.WhatsappAutoReplyRules = _observableBotRules.ToList();

                SettingsManager.Save(_settings);
                UpdateLiveEngineStatusUI();
                CloseModals();
                MessageBox.Show("✅ WhatsApp Live Auto-Reply Bot configuration saved successfully!", "Bot Config Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save bot rules: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the simulator log and opens the modal with the message box focused.
        /// </summary>
        private void BtnOpenTestSimulator_Click(object sender, RoutedEventArgs e)
        {
            TxtSimResultLog.Text = "Ready to test live replies. Click 'Run Live Simulation' below.";
            OpenModal(ModalTestSimulator);
            TxtSimMessage.Focus();
        }

        private void BtnSimChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string msgTemplate)
            {
                TxtSimMessage.Text = msgTemplate;
            }
        }

        /// <summary>
        /// Feeds a fake inbound message through the service's normal processing. Only the message
        /// text is required; phone and name are passed as typed, even if blank.
        /// </summary>
        private async void BtnExecuteSimulation_Click(object sender, RoutedEventArgs e)
        {
            string phone = TxtSimPhone.Text.Trim();
            string name = TxtSimName.Text.Trim();
            string msg = TxtSimMessage.Text.Trim();

            // An empty query stops here before touching the service.
            if (string.IsNullOrEmpty(msg))
            {
                MessageBox.Show("Please enter a customer message query to test.", "Missing Query", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtSimResultLog.Text = $"⏳ Simulating incoming WhatsApp message from {name} ({phone}): \"{msg}\"...\nProcessing keywords & bot response...";

            try
            {
                // The page shows the result through the service's OnMessageReceived and
                // OnBotReplied events, which reload the inbox; the text set afterwards is a fixed
                // summary, not data from the call.
                await WhatsappWebhookService.Instance.SimulateIncomingMessageAsync(phone, name, msg);
                TxtSimResultLog.Text = $"✅ SUCCESS!\n\n" +
                                       $"1. Incoming message received from {name}.\n" +
                                       $"2. Recorded in chat thread.\n" +
                                       $"3. Evaluated against Auto-Reply Bot rules.\n" +
                                       $"4. Bot response generated and added to live inbox.\n\n" +
                                       $"Check the Live Customer Chat window behind this modal!";
            }
            catch (Exception ex)
            {
                TxtSimResultLog.Text = $"⚠️ Simulation note: {ex.Message}";
            }
        }

        /// <summary>
        /// Copies whatever text the URL box shows. Clipboard errors are ignored, and then no
        /// confirmation appears.
        /// </summary>
        private void BtnCopyPublicTunnelUrl_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(TxtPublicTunnelUrl?.Text))
            {
                try
                {
                    Clipboard.SetText(TxtPublicTunnelUrl.Text);
                    MessageBox.Show("✅ Webhook URL copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch { }
            }
        }

        /// <summary>
        /// Looks for cloudflared.exe under the app's tools folder, then at fixed absolute paths,
        /// then beside the app. The first path that exists is returned, and null means none was
        /// found.
        /// </summary>
        private string? FindCloudflaredExe()
        {
            var possiblePaths = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "tools", "cloudflared.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "cloudflared.exe"),
                @"d:\VELVENEX PROJECTS\Rooms Booking\tools\cloudflared.exe",
                @"d:\VELVENEX PROJECTS\Rooms Booking\Rooms\Rooms\tools\cloudflared.exe",
                Path.Combine(AppContext.BaseDirectory, "cloudflared.exe")
            };

            // Order matters: earlier entries win when several copies exist.
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>
        /// Builds an SSH reverse-tunnel command for Pinggy from the typed port (5055 if invalid)
        /// and only copies it; nothing is run by the app.
        /// </summary>
        private void BtnCopyPinggyCmd_Click(object sender, RoutedEventArgs e)
        {
            int port = int.TryParse(TxtWebhookPort?.Text?.Trim(), out int p) ? p : 5055;
            string pinggyCmd = $"ssh -p 443 -R0:localhost:{port} a.pinggy.io";
            try
            {
                Clipboard.SetText(pinggyCmd);
                MessageBox.Show($"Copied Pinggy Tunnel command to clipboard:\n\n{pinggyCmd}\n\nPaste this command into PowerShell or Command Prompt. It will immediately give you a clean https://... URL that passes Meta verification instantly!", "Command Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        /// <summary>
        /// Builds a localtunnel command run through npx for the typed port (5055 if invalid) and
        /// copies it for the user to run.
        /// </summary>
        private void BtnCopyTunnelCmd_Click(object sender, RoutedEventArgs e)
        {
            int port = int.TryParse(TxtWebhookPort?.Text?.Trim(), out int p) ? p : 5055;
            string tunnelCmd = $"npx.cmd -y localtunnel --port {port}";
            try
            {
                Clipboard.SetText(tunnelCmd);
                MessageBox.Show($"Copied localtunnel command to clipboard:\n\n{tunnelCmd}\n\nPaste into PowerShell or Command Prompt to get your public HTTPS webhook URL!", "Command Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        /// <summary>
        /// Refills the template combo and template list from freshly loaded settings.
        /// </summary>
        private void LoadTemplates()
        {
            // The handler is detached while items change, so clearing and setting index 0 do not
            // call CmbTemplates_SelectionChanged, which would overwrite the message body being
            // composed.
            CmbTemplates.SelectionChanged -= CmbTemplates_SelectionChanged;
            CmbTemplates.Items.Clear();
            _settings = SettingsManager.Load();

            if (_settings.WhatsappTemplates != null && _settings.WhatsappTemplates.Count > 0)
            {
                foreach (var tpl in _settings.WhatsappTemplates)
                {
                    CmbTemplates.Items.Add(tpl.Title);
                }
                CmbTemplates.SelectedIndex = 0;
            }

            // Clearing ItemsSource first makes the ListBox rebuild even if the same List instance
            // comes back; a plain List raises no change notifications.
            LbTemplates.ItemsSource = null;
            LbTemplates.ItemsSource = _settings.WhatsappTemplates;

            // Re-attached last; from here on, only user choices in the combo load template text.
            CmbTemplates.SelectionChanged += CmbTemplates_SelectionChanged;
        }

        /// <summary>
        /// Rebuilds _allRecipients for the audience chosen in CmbAudienceTarget. Index 0 lists
        /// checked-in bookings, 1 all guests with their latest booking, 2 party-hall bookings, 3
        /// unpaid cafe invoices, and 4 bookings with a positive balance. Any other index leaves the
        /// list empty.
        /// </summary>
        private void LoadRecipients()
        {
            try
            {
                _allRecipients.Clear();
                // A missing combo counts as index 0, the checked-in audience.
                int filterIndex = CmbAudienceTarget?.SelectedIndex ?? 0;

                using (var db = new AppDbContext())
                {
                    // Bookings without a loaded guest are skipped, since name and phone come from
                    // the guest.
                    if (filterIndex == 0) // Checked-in Guests
                    {
                        var activeBookings = db.Bookings
                            .Include(b => b.Guest)
                            .Include(b => b.Room)
                            .Where(b => b.Status == "CheckedIn")
                            .ToList();

                        foreach (var b in activeBookings)
                        {
                            if (b.Guest == null) continue;

                            // Balance is rate × whole nights (at least 1) minus advance. Example:
                            // rate 1500 from 14:00 on day 1 to 11:00 on day 3 is 1.875 days, which
                            // truncates to 1 night, so 1500 − 500 advance gives 1000. An
                            // overpayment is clamped to 0 below.
                            decimal balanceDue = (b.RoomRate * Math.Max(1, (int)(b.CheckOut - b.CheckIn).TotalDays)) - b.AdvanceAmount;
                            _allRecipients.Add(new WhatsappRecipientViewModel
                            {
                                IsSelected = true,
                                GuestId = b.GuestId,
                                FullName = b.Guest.Name,
                                Phone = b.Guest.Mobile ?? "",
                                RoomNumber = b.Room?.RoomNumber ?? "N/A",
                                Status = "Checked-In",
                                CheckInDate = b.CheckIn.ToString("dd-MMM-yyyy"),
                                CheckOutDate = b.CheckOut.ToString("dd-MMM-yyyy"),
                                PendingBalance = Math.Max(0, balanceDue)
                            });
                        }
                    }
                    else if (filterIndex == 1) // All Registered Guests
                    {
                        // Loads every guest, then runs one booking query per guest, so database
                        // round trips grow with the number of guests.
                        var allGuests = db.Guests.ToList();
                        foreach (var g in allGuests)
                        {
                            // The latest booking by check-in supplies the room, status, dates and
                            // balance; a guest with no booking shows "Registered" and a zero
                            // balance.
                            var lastBooking = db.Bookings
                                .Include(b => b.Room)
                                .Where(b => b.GuestId == g.Id)
                                .OrderByDescending(b => b.CheckIn)
                                .FirstOrDefault();

                            // Same nights formula as the checked-in branch, applied to the latest
                            // booking only.
                            decimal balanceDue = lastBooking != null
                                ? (lastBooking.RoomRate * Math.Max(1, (int)(lastBooking.CheckOut - lastBooking.CheckIn).TotalDays)) - lastBooking.AdvanceAmount
                                : 0;

                            _allRecipients.Add(new WhatsappRecipientViewModel
                            {
                                IsSelected = true,
                                GuestId = g.Id,
                                FullName = g.Name,
                                Phone = g.Mobile ?? "",
                                RoomNumber = lastBooking?.Room?.RoomNumber ?? "Registered",
                                Status = lastBooking?.Status ?? "Registered",
                                CheckInDate = lastBooking?.CheckIn.ToString("dd-MMM-yyyy") ?? "",
                                CheckOutDate = lastBooking?.CheckOut.ToString("dd-MMM-yyyy") ?? "",
                                PendingBalance = Math.Max(0, balanceDue)
                            });
                        }
                    }
                    else if (filterIndex == 2) // Party Hall Clients
                    {
                        // Every party-hall booking is listed, past or future, with hall name in
                        // the room column and the event date as both dates.
                        var partyEvents = db.PartyHallBookings
                            .Include(ph => ph.Guest)
                            .ToList();

                        foreach (var ph in partyEvents)
                        {
                            if (ph.Guest == null) continue;

                            // Missing decoration or catering charges count as zero. Example: hall
                            // 20000 + decoration 5000 + no catering − advance 10000 gives 15000.
                            decimal balanceDue = ph.HallCharges + (ph.DecorationCharges ?? 0) + (ph.CateringCharges ?? 0) - ph.AdvanceAmount;
                            _allRecipients.Add(new WhatsappRecipientViewModel
                            {
                                IsSelected = true,
                                GuestId = ph.GuestId,
                                FullName = ph.Guest.Name,
                                Phone = ph.Guest.Mobile ?? "",
                                RoomNumber = ph.HallName,
                                Status = $"Party: {ph.EventType}",
                                CheckInDate = ph.EventDate.ToString("dd-MMM-yyyy"),
                                CheckOutDate = ph.EventDate.ToString("dd-MMM-yyyy"),
                                PendingBalance = Math.Max(0, balanceDue)
                            });
                        }
                    }
                    else if (filterIndex == 3) // Cafe Pending Orders
                    {
                        // Only cafe invoices with an outstanding balance. The phone comes through
                        // the linked booking's guest, so invoices without one are skipped below.
                        var pendingInvoices = db.Invoices
                            .Include(i => i.Booking).ThenInclude(b => b.Guest)
                            .Where(i => i.IsCafe && i.BalanceDue > 0)
                            .ToList();

                        // De-duplicates on the raw phone string. The first invoice seen for a
                        // phone supplies the balance, and later invoices for the same phone are
                        // ignored.
                        var addedPhones = new HashSet<string>();
                        foreach (var inv in pendingInvoices)
                        {
                            string name = inv.GuestName ?? "Cafe Customer";
                            string phone = inv.Booking?.Guest?.Mobile ?? "";

                            // Dates and GuestId stay unset for cafe rows, so {Date} in messages
                            // falls back to today.
                            if (!string.IsNullOrEmpty(phone) && !addedPhones.Contains(phone))
                            {
                                addedPhones.Add(phone);
                                _allRecipients.Add(new WhatsappRecipientViewModel
                                {
                                    IsSelected = true,
                                    FullName = name,
                                    Phone = phone,
                                    RoomNumber = "Cafe POS",
                                    Status = "Cafe Customer",
                                    PendingBalance = inv.BalanceDue
                                });
                            }
                        }
                    }
                    else if (filterIndex == 4) // All Active Bookings
                    {
                        // Loads bookings of every status; the positive-balance check below keeps
                        // only bookings that still owe money.
                        var allActive = db.Bookings
                            .Include(b => b.Guest)
                            .Include(b => b.Room)
                            .ToList();

                        foreach (var b in allActive)
                        {
                            if (b.Guest == null) continue;

                            // Unlike the other branches, this balance is not clamped, though only
                            // values above zero get through.
                            decimal balanceDue = (b.RoomRate * Math.Max(1, (int)(b.CheckOut - b.CheckIn).TotalDays)) - b.AdvanceAmount;
                            // A booking paid in full or overpaid is left out entirely.
                            if (balanceDue > 0)
                            {
                                _allRecipients.Add(new WhatsappRecipientViewModel
                                {
                                    IsSelected = true,
                                    GuestId = b.GuestId,
                                    FullName = b.Guest.Name,
                                    Phone = b.Guest.Mobile ?? "",
                                    RoomNumber = b.Room?.RoomNumber ?? "N/A",
                                    Status = b.Status,
                                    CheckInDate = b.CheckIn.ToString("dd-MMM-yyyy"),
                                    CheckOutDate = b.CheckOut.ToString("dd-MMM-yyyy"),
                                    PendingBalance = balanceDue
                                });
                            }
                        }
                    }
                    // index 6 is CSV, handled separately

                    ApplyFilter();
                }
            }
            catch (Exception ex)
            {
                // On failure ApplyFilter is not reached, so the grid keeps showing its previous
                // rows even though _allRecipients may be partly refilled.
                MessageBox.Show($"Error loading recipient list: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the recipients matching the guest search into the bound collection, then
        /// refreshes the selection count and preview. Matching is case-insensitive on name, phone
        /// and room; an empty search keeps every row.
        /// </summary>
        private void ApplyFilter()
        {
            _filteredRecipients.Clear();
            // Lower-casing both sides gives the case-insensitive compare; FullName, Phone and
            // RoomNumber are dereferenced without null checks below.
            string query = TxtSearchGuest?.Text?.Trim().ToLower() ?? "";

            foreach (var r in _allRecipients)
            {
                if (string.IsNullOrEmpty(query) ||
                    r.FullName.ToLower().Contains(query) ||
                    r.Phone.ToLower().Contains(query) ||
                    r.RoomNumber.ToLower().Contains(query))
                {
                    // The same view-model objects are re-added on every filter pass, so the
                    // handler is removed before being added to keep one subscription per row.
                    r.PropertyChanged -= Recipient_PropertyChanged;
                    r.PropertyChanged += Recipient_PropertyChanged;
                    _filteredRecipients.Add(r);
                }
            }
            UpdateSelectedCount();
            UpdateLivePreview();
        }

        /// <summary>
        /// Recomputes the count and preview only when a row's checkbox changes; other property
        /// changes are ignored.
        /// </summary>
        private void Recipient_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WhatsappRecipientViewModel.IsSelected))
            {
                UpdateSelectedCount();
                UpdateLivePreview();
            }
        }

        /// <summary>
        /// Counts over the filtered rows only, so rows hidden by the search are neither counted nor
        /// sent.
        /// </summary>
        private void UpdateSelectedCount()
        {
            if (TxtSelectedCount == null) return;

            int selectedCount = _filteredRecipients.Count(r => r.IsSelected);
            int totalCount = _filteredRecipients.Count;
            TxtSelectedCount.Text = $"Selected: {selectedCount} / {totalCount} Recipients";
        }

        /// <summary>
        /// Index 6 opens the file import; every other index reloads from the database.
        /// </summary>
        private void CmbAudienceTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbAudienceTarget == null) return;

            // The null guard covers SelectionChanged firing while InitializeComponent is still
            // building the page.
            if (CmbAudienceTarget.SelectedIndex == 6)
            {
                ImportCsvFile();
            }
            else
            {
                LoadRecipients();
            }
        }

        /// <summary>
        /// Replaces the recipient list with contacts read from a text file, one per line, then
        /// offers to store them as guests. Cancelling the dialog leaves the current list untouched.
        /// </summary>
        private void ImportCsvFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Phone Numbers CSV/TXT",
                Filter = "Text / CSV Files (*.csv;*.txt)|*.csv;*.txt|All Files (*.*)|*.*"
            };

            // Dialog result is nullable; only an explicit true proceeds.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The old list is cleared before reading, so a read failure leaves the list
                    // empty while the grid still shows the previous rows until ApplyFilter runs.
                    _allRecipients.Clear();
                    var lines = File.ReadAllLines(dialog.FileName);

                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // Lines that yield an empty phone are dropped. Imported rows get no dates,
                        // so {Date} later falls back to today.
                        var (Name, Phone) = ParseNameAndPhone(line);
                        if (string.IsNullOrEmpty(Phone)) continue;

                        _allRecipients.Add(new WhatsappRecipientViewModel
                        {
                            IsSelected = true,
                            FullName = Name,
                            Phone = Phone,
                            RoomNumber = "Imported",
                            Status = "External List",
                            PendingBalance = 0
                        });
                    }

                    // Filtering runs before the save prompt so the user sees the imported rows
                    // first.
                    ApplyFilter();

                    // Auto-save to database prompt
                    if (_allRecipients.Count > 0)
                    {
                        var result = MessageBox.Show(
                            $"Imported {_allRecipients.Count} contact(s) successfully!\n\nWould you like to save these contacts into the Database permanently?",
                            "Save to Database",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            SaveCurrentListToDatabase();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to import file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Splits one imported line into a name and a phone. With a comma, semicolon or tab, the
        /// part holding 7 or more digits, and more than the other part, is taken as the phone;
        /// otherwise a phone pattern is searched for, then bare digits.
        /// </summary>
        private (string Name, string Phone) ParseNameAndPhone(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return ("Customer", "");

            // Try splitting by comma, semicolon, or tab
            var parts = line.Split(new[] { ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first two fields are used; any further columns are ignored.
            if (parts.Length >= 2)
            {
                string part0 = parts[0].Trim();
                string part1 = parts[1].Trim();

                // Example: "Front Desk,9800000000" gives 0 and 10 digits, so the second part is
                // the phone; "9800000000;Front Desk" gives 10 and 0, so the parts are swapped.
                int digits0 = part0.Count(char.IsDigit);
                int digits1 = part1.Count(char.IsDigit);

                // The second part wins only with at least 7 digits and strictly more than the
                // first.
                if (digits1 >= 7 && digits1 > digits0) return (part0, part1);
                // Reached when the first part has 7 or more digits and the second does not
                // outnumber it, so the parts swap.
                if (digits0 >= 7) return (part1, part0);
                
                // When neither part looks like a phone, the second is still returned as the phone;
                // the import keeps it, and sends later reject it in their Length < 10 check.
                return (part0, part1);
            }

            // Try regex to extract phone number anywhere in the line
            var match = System.Text.RegularExpressions.Regex.Match(line, @"(\+?\d[\d\s\-\(\)]{6,}\d)");
            // The pattern needs at least 8 characters from an optional +, digits, spaces, hyphens
            // and brackets, starting and ending with a digit. Example: "Reception +91 98000 00000"
            // gives phone "+91 98000 00000" and name "Reception".
            if (match.Success)
            {
                string phone = match.Value;
                // The matched text is removed and separator characters are trimmed; a line that
                // was only a number gets the name "Customer".
                string name = line.Replace(match.Value, "").Trim(' ', ',', ';', '-', ':', '\t');
                if (string.IsNullOrWhiteSpace(name)) name = "Customer";
                return (name, phone);
            }

            // If it's just digits, assume it is phone
            string digitsOnly = new string(line.Where(c => char.IsDigit(c) || c == '+').ToArray());
            // Catches numbers the pattern misses, such as a bare "1234567" (7 digits, below the
            // pattern's 8-character minimum); digits and plus signs are gathered from anywhere in
            // the line.
            if (digitsOnly.Length >= 7)
            {
                return ("Customer", digitsOnly);
            }

            // No phone found: the empty phone makes the caller skip the line.
            return (line.Trim(), "");
        }

        private void BtnSaveContactsToDb_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentListToDatabase();
        }

        /// <summary>
        /// Stores every row of _allRecipients (not just filtered or selected ones) as guests,
        /// skipping phones already in the database. It reports new and skipped counts, and rows
        /// whose phone normalizes to empty are dropped and counted in neither.
        /// </summary>
        private void SaveCurrentListToDatabase()
        {
            if (_allRecipients.Count == 0)
            {
                MessageBox.Show("There are no contacts in the list to save.", "Empty List", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using (var db = new AppDbContext())
                {
                    // All guests are loaded once and matched in memory instead of querying per
                    // recipient.
                    var existingGuests = db.Guests.ToList();
                    int savedCount = 0;
                    int skippedCount = 0;

                    foreach (var r in _allRecipients)
                    {
                        // The stored Mobile is the normalized form, for example "919800000000".
                        string normalizedPhone = NormalizePhoneNumber(r.Phone, _settings.WhatsappDefaultCountryCode);
                        if (string.IsNullOrEmpty(normalizedPhone)) continue;

                        // Check if phone already exists in database (match last 10 digits)
                        string digits = new string(normalizedPhone.Where(char.IsDigit).ToArray());
                        // Duplicates are detected on the last 10 digits. Example: a stored "+91
                        // 98000-00000" strips to "919800000000", which ends with "9800000000". A
                        // number shorter than 10 digits matches any stored mobile ending in those
                        // digits.
                        string last10 = digits.Length >= 10 ? digits.Substring(digits.Length - 10) : digits;

                        // Guests with no mobile never match.
                        var exist = existingGuests.FirstOrDefault(g =>
                            !string.IsNullOrEmpty(g.Mobile) &&
                            new string(g.Mobile.Where(char.IsDigit).ToArray()).EndsWith(last10));

                        if (exist != null)
                        {
                            skippedCount++;
                            // Update name if new name is more descriptive
                            if (exist.Name == "Customer" && !string.IsNullOrWhiteSpace(r.FullName) && r.FullName != "Customer")
                            {
                                // Only a guest still named exactly "Customer" is renamed; the
                                // change is saved by SaveChanges below because the entity came
                                // from this context.
                                exist.Name = r.FullName;
                            }
                        }
                        else
                        {
                            var newGuest = new Guest
                            {
                                Name = !string.IsNullOrWhiteSpace(r.FullName) ? r.FullName : "Customer",
                                Mobile = normalizedPhone,
                                CreatedAt = DateTime.Now
                            };
                            db.Guests.Add(newGuest);
                            // Adding the new guest to the in-memory list makes a repeated phone
                            // later in the same import count as a duplicate instead of being
                            // inserted twice.
                            existingGuests.Add(newGuest); // Add to local list so next iteration checks it
                            savedCount++;
                        }
                    }

                    // One SaveChanges writes all inserts and renames together after the loop.
                    db.SaveChanges();

                    MessageBox.Show(
                        $"💾 Database Persistence Complete!\n\n" +
                        $"• New Contacts Saved: {savedCount}\n" +
                        $"• Duplicates Skipped: {skippedCount}\n\n" +
                        $"All saved contacts can now be accessed anytime under 'All Registered Customers'.",
                        "Contacts Saved",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save contacts to database: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TxtSearchGuest_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsSelected on each row also raises Recipient_PropertyChanged; the explicit
            // refresh afterwards covers an empty list.
            foreach (var r in _filteredRecipients)
            {
                r.IsSelected = true;
            }
            UpdateSelectedCount();
            UpdateLivePreview();
        }

        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _filteredRecipients)
            {
                r.IsSelected = false;
            }
            UpdateSelectedCount();
            UpdateLivePreview();
        }

        /// <summary>
        /// Fills the message body and image path from the chosen template. The lookup uses the
        /// _settings snapshot, and with duplicate titles the first one wins.
        /// </summary>
        private void CmbTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbTemplates == null || TxtMessageBody == null) return;

            var selectedItem = CmbTemplates.SelectedItem;
            if (selectedItem is string title)
            {
                // A null template list or a missing title leaves the editor unchanged.
                var template = _settings.WhatsappTemplates?.FirstOrDefault(t => t.Title == title);
                if (template != null)
                {
                    // This overwrites whatever the user had typed in the body.
                    TxtMessageBody.Text = template.Body;
                    // A template without an image clears the path, and that TextChanged also
                    // refreshes the preview.
                    if (TxtImagePath != null) TxtImagePath.Text = template.ImageUrl ?? "";
                }
            }
        }

        private void BtnBrowseImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Image to Attach",
                Filter = "Image Files (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp|All Files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                TxtImagePath.Text = dialog.FileName;
            }
        }

        private void BtnClearImage_Click(object sender, RoutedEventArgs e)
        {
            TxtImagePath.Text = string.Empty;
        }

        private void TxtImagePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLivePreview();
        }

        /// <summary>
        /// Inserts the button's Tag text, such as a placeholder name, at the caret in the message
        /// body.
        /// </summary>
        private void BtnTag_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                // Setting Text moves the caret, so the position is saved first and restored just
                // after the inserted text.
                int caret = TxtMessageBody.CaretIndex;
                TxtMessageBody.Text = TxtMessageBody.Text.Insert(caret, tag);
                TxtMessageBody.CaretIndex = caret + tag.Length;
                TxtMessageBody.Focus();
            }
        }

        private void TxtMessageBody_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtCharCount != null)
            {
                int len = TxtMessageBody?.Text?.Length ?? 0;
                TxtCharCount.Text = $"{len} chars";
            }
            UpdateLivePreview();
        }

        /// <summary>
        /// Redraws the preview: loads the attached image if a path is set, then fills the template
        /// for one sample recipient. Guards on the preview control because TextChanged handlers can
        /// fire during XAML load.
        /// </summary>
        private void UpdateLivePreview()
        {
            if (TxtLivePreview == null) return;

            // The path may be a local file or a URL; it is passed straight to the Uri constructor.
            string imagePath = TxtImagePath?.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(imagePath))
            {
                try
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the file is not kept open
                    // after the preview loads.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(imagePath, UriKind.RelativeOrAbsolute);
                    bitmap.EndInit();
                    ImgPreview.Source = bitmap;
                    BorderPreviewImage.Visibility = Visibility.Visible;
                }
                catch
                {
                    // A bad path or unreadable image hides the preview box without an error.
                    BorderPreviewImage.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                BorderPreviewImage.Visibility = Visibility.Collapsed;
                ImgPreview.Source = null;
            }

            // With no text, the preview shows a fixed image marker or prompt; the test-send button
            // treats the prompt text as "no message".
            string template = TxtMessageBody?.Text ?? "";
            if (string.IsNullOrWhiteSpace(template))
            {
                TxtLivePreview.Text = !string.IsNullOrEmpty(imagePath) ? "[Attached Image]" : "Message preview will appear here...";
                return;
            }

            // The sample is the first selected filtered row, else the first loaded recipient, else
            // a made-up guest in room 104 with a balance of 1500 checking out two days from now.
            var selectedRecipient = _filteredRecipients.FirstOrDefault(r => r.IsSelected) ?? _allRecipients.FirstOrDefault() ?? new WhatsappRecipientViewModel
            {
                FullName = "John Doe",
                RoomNumber = "104",
                CheckInDate = DateTime.Now.ToString("dd-MMM-yyyy"),
                CheckOutDate = DateTime.Now.AddDays(2).ToString("dd-MMM-yyyy"),
                PendingBalance = 1500
            };

            string formatted = FormatMessage(template, selectedRecipient);
            TxtLivePreview.Text = formatted;
        }

        /// <summary>
        /// Replaces every supported placeholder in one template for one recipient. Pairs of names
        /// are aliases: {CustomerName}/{GuestName}, {Reference}/{RoomNumber} and
        /// {BusinessName}/{HotelName}. Unknown braces are left as typed, and an empty template
        /// gives an empty string.
        /// </summary>
        private string FormatMessage(string template, WhatsappRecipientViewModel recipient)
        {
            if (string.IsNullOrEmpty(template)) return "";
            // Company name is preferred; the software name is used when the company name is blank.
            string businessName = !string.IsNullOrWhiteSpace(_settings.CompanyName) ? _settings.CompanyName : _settings.SoftwareName;
            // {Date} is the check-in date, or today for rows without one, such as imported or
            // quick-added contacts.
            string dateStr = !string.IsNullOrEmpty(recipient.CheckInDate) ? recipient.CheckInDate : DateTime.Now.ToString("dd-MMM-yyyy");

            // A null value for a date or name removes its placeholder, because string.Replace
            // treats a null replacement as empty. {PendingBalance} uses "N0", so 12500 shows as
            // "12,500" under the en-US culture.
            return template
                .Replace("{CustomerName}", recipient.FullName)
                .Replace("{GuestName}", recipient.FullName)
                .Replace("{Reference}", recipient.RoomNumber)
                .Replace("{RoomNumber}", recipient.RoomNumber)
                .Replace("{BusinessName}", businessName)
                .Replace("{HotelName}", businessName)
                .Replace("{CheckInDate}", recipient.CheckInDate)
                .Replace("{CheckOutDate}", recipient.CheckOutDate)
                .Replace("{Date}", dateStr)
                .Replace("{PendingBalance}", recipient.PendingBalance.ToString("N0"))
                .Replace("{ContactPhone}", _settings.CompanyContact ?? "");
        }

        /// <summary>
        /// Shows the hint for the send-mode combo: index 0 is Direct Web, 1 is Meta Cloud API and 2
        /// is UltraMsg. These indexes must match the provider mapping in the send handlers.
        /// </summary>
        private void CmbSendMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TxtSendModeHint == null || CmbSendMode == null) return;
            switch (CmbSendMode.SelectedIndex)
            {
                case 1:
                    TxtSendModeHint.Text = "☁️ Meta Cloud API: Official Meta Gateway. Note: Meta requires an Approved Template or 24h active window for cold contacts.";
                    break;
                case 2:
                    TxtSendModeHint.Text = "⚡ UltraMsg QR Gateway: Sends 100% automatically in background to ANY contact number without 24h restrictions.";
                    break;
                default:
                    TxtSendModeHint.Text = "🌐 Direct Web: Opens WhatsApp Web / Desktop with pre-filled message. Free & works for ALL new contacts!";
                    break;
            }
        }

        private void BtnTestSingleNumber_Click(object sender, RoutedEventArgs e)
        {
            OpenModal(ModalTestSend);
        }

        /// <summary>
        /// Sends the current preview text to one number typed in the modal, using the selected send
        /// mode. The number must normalize to at least 10 digits.
        /// </summary>
        private async void BtnModalExecuteTest_Click(object sender, RoutedEventArgs e)
        {
            string phone = TxtModalTestPhone?.Text?.Trim() ?? "";
            string cleanPhone = NormalizePhoneNumber(phone, _settings.WhatsappDefaultCountryCode);

            // Example: "98000 00000" normalizes to "919800000000" and passes; a 7-digit entry
            // stays at 7 digits and is rejected.
            if (string.IsNullOrEmpty(cleanPhone) || cleanPhone.Length < 10)
            {
                MessageBox.Show("Please enter a valid 10-12 digit test mobile number.", "Invalid Number", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The preview is already filled for the sample recipient, so the test shows the real
            // substituted text.
            string testMsg = TxtLivePreview?.Text?.Trim() ?? "";
            // The empty-preview prompt and an empty preview are both replaced with a fixed test
            // sentence.
            if (testMsg is "" or "Message preview will appear here...") testMsg = "Test message from Jalsazo WhatsApp system.";
            string imageAttachment = TxtImagePath?.Text?.Trim() ?? "";
            // Read before CloseModals so the send mode is captured while the dialog is still open.
            bool isDirectWeb = CmbSendMode.SelectedIndex == 0;

            // The modal closes before sending, so gateway delays happen with the page visible.
            CloseModals();

            if (isDirectWeb)
            {
                LaunchDirectWhatsappWeb(cleanPhone, testMsg, imageAttachment);
                RecordChatMessage(cleanPhone, "Test Recipient", testMsg, true, "Web Opened");
                LogDispatch("Test Recipient", cleanPhone, "Direct Web", "Test Opened in Web", testMsg);
                MessageBox.Show($"Opened WhatsApp Web for test recipient {FormatDisplayPhone(cleanPhone)}!", "Test Dispatched", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Any non-web index other than 2 is sent as MetaCloudAPI. Missing credentials are
                // not checked here; SendViaApiGatewayAsync reports them as a failure.
                string provider = CmbSendMode.SelectedIndex == 2 ? "UltraMsg" : "MetaCloudAPI";
                var (success, statusMsg) = await SendViaApiGatewayAsync(cleanPhone, testMsg, imageAttachment, provider);
                if (success)
                {
                    RecordChatMessage(cleanPhone, "Test Recipient", testMsg, true, "Sent");
                    LogDispatch("Test Recipient", cleanPhone, provider, statusMsg, testMsg);
                    MessageBox.Show($"✅ Test message sent successfully to {FormatDisplayPhone(cleanPhone)}!\n\nStatus: {statusMsg}", "Test Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    LogDispatch("Test Recipient", cleanPhone, provider, statusMsg, testMsg);
                    var fallBack = MessageBox.Show(
                        $"⚠️ Gateway Test Failed:\n\n{statusMsg}\n\nWould you like to send via Direct WhatsApp Web instead?",
                        "Test Failed",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    // On a gateway failure the user may fall back to WhatsApp Web; the fallback is
                    // added to the chat history.
                    if (fallBack == MessageBoxResult.Yes)
                    {
                        LaunchDirectWhatsappWeb(cleanPhone, testMsg, imageAttachment);
                        RecordChatMessage(cleanPhone, "Test Recipient", testMsg, true, "Web Opened");
                    }
                }
            }
        }

        /// <summary>
        /// Sends the template to every selected filtered recipient, one at a time, by WhatsApp Web
        /// or an API gateway. Failed API sends are collected, and the user is offered a WhatsApp
        /// Web fallback at the end.
        /// </summary>
        private async void BtnSendBulk_Click(object sender, RoutedEventArgs e)
        {
            // The selection is captured once, so checkbox changes during the send do not alter
            // this run.
            var selected = _filteredRecipients.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select at least one recipient guest.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string imageAttachment = TxtImagePath?.Text?.Trim() ?? "";
            string messageTemplate = TxtMessageBody.Text;

            // Either text or an image is enough; an image with no text sends an empty caption or
            // body.
            if (string.IsNullOrWhiteSpace(messageTemplate) && string.IsNullOrWhiteSpace(imageAttachment))
            {
                MessageBox.Show("Please enter message text or attach an image to send.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int modeIndex = CmbSendMode.SelectedIndex;
            bool isDirectWeb = modeIndex == 0;
            // Index 2 means UltraMsg; any other non-web index means Meta.
            string apiProvider = modeIndex == 2 ? "UltraMsg" : "MetaCloudAPI";

            // Reloads settings so the credentials used for the whole run are the latest saved
            // ones.
            _settings = SettingsManager.Load();
            bool hasApiCredentials = !string.IsNullOrWhiteSpace(_settings.WhatsappApiKey);

            // Only the API key is checked here; a missing instance id is caught later per message
            // by SendViaApiGatewayAsync.
            if (!isDirectWeb && !hasApiCredentials)
            {
                var fallBack = MessageBox.Show(
                    "⚠️ WhatsApp API Gateway Credentials Not Configured!\n\nTo send messages automatically in the background, please configure your Token & Instance ID in Gateway Setup.\n\nWould you like to switch to Direct WhatsApp Web mode for this dispatch instead?",
                    "Credentials Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (fallBack == MessageBoxResult.Yes)
                {
                    // Choosing the fallback switches the whole run to WhatsApp Web, not just the
                    // failed items.
                    isDirectWeb = true;
                }
                else return;
            }

            var confirm = MessageBox.Show(
                $"Are you sure you want to send WhatsApp messages to {selected.Count} recipient(s)?",
                "Confirm Bulk Send",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // The progress bar maximum is the selected count, and the value advances before each
            // recipient is sent.
            PbDispatch.Visibility = Visibility.Visible;
            PbDispatch.Minimum = 0;
            PbDispatch.Maximum = selected.Count;
            PbDispatch.Value = 0;

            int successCount = 0;
            int failCount = 0;
            var failedRecipients = new List<(WhatsappRecipientViewModel recipient, string phone, string msg, string err)>();

            // Sends run in sequence with awaits on the UI thread, so the page stays responsive
            // while each request or delay completes.
            for (int i = 0; i < selected.Count; i++)
            {
                var recipient = selected[i];
                // The text is formatted per recipient before the phone check, so invalid-phone log
                // rows still show the intended message.
                string formattedText = FormatMessage(messageTemplate, recipient);
                string cleanPhone = NormalizePhoneNumber(recipient.Phone, _settings.WhatsappDefaultCountryCode);

                TxtStatusLog.Text = $"Sending ({i + 1}/{selected.Count}) to {recipient.FullName} ({cleanPhone})...";
                PbDispatch.Value = i + 1;

                // A phone that normalizes to fewer than 10 digits is logged as failed and skipped
                // without contacting any gateway.
                if (string.IsNullOrEmpty(cleanPhone) || cleanPhone.Length < 10)
                {
                    failCount++;
                    LogDispatch(recipient.FullName, recipient.Phone, isDirectWeb ? "Direct Web" : apiProvider, "Failed (Invalid Phone Number)", formattedText);
                    continue;
                }

                if (isDirectWeb)
                {
                    try
                    {
                        LaunchDirectWhatsappWeb(cleanPhone, formattedText, imageAttachment);
                        successCount++;
                        RecordChatMessage(cleanPhone, recipient.FullName, formattedText, true, "Web Opened");
                        LogDispatch(recipient.FullName, cleanPhone, "Direct Web", "Web Opened", formattedText);

                        // Waits 1.2 seconds between WhatsApp Web launches so each browser or app
                        // window opens before the next.
                        await Task.Delay(1200);
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        LogDispatch(recipient.FullName, cleanPhone, "Direct Web", $"Error: {ex.Message}", formattedText);
                    }
                }
                else
                {
                    // Gateway failures are returned as a status text rather than thrown, so one
                    // bad number does not stop the loop.
                    var (success, statusMsg) = await SendViaApiGatewayAsync(cleanPhone, formattedText, imageAttachment, apiProvider);
                    if (success)
                    {
                        successCount++;
                        RecordChatMessage(cleanPhone, recipient.FullName, formattedText, true, "Sent");
                        LogDispatch(recipient.FullName, cleanPhone, apiProvider, statusMsg, formattedText);
                    }
                    else
                    {
                        failCount++;
                        // Failures keep the formatted text and normalized phone so the fallback
                        // resends exactly what was attempted.
                        failedRecipients.Add((recipient, cleanPhone, formattedText, statusMsg));
                        LogDispatch(recipient.FullName, cleanPhone, apiProvider, statusMsg, formattedText);
                    }
                }
            }

            PbDispatch.Visibility = Visibility.Collapsed;
            TxtStatusLog.Text = $"Completed dispatch. Success: {successCount}, Failed: {failCount}";

            // The summary dialog appears only when there are no API failures to offer; otherwise
            // the fallback prompt replaces it.
            if (failedRecipients.Count > 0 && !isDirectWeb)
            {
                var openWebConfirm = MessageBox.Show(
                    $"Bulk dispatch finished: {successCount} sent, {failCount} failed.\n\n" +
                    $"⚠️ {failedRecipients.Count} message(s) could not be delivered via {apiProvider}.\n" +
                    $"(Reason: Meta 24-hour rule forbids free-form messages to new/cold contacts without an approved Meta template, or recipient is not in test list).\n\n" +
                    $"Would you like to open Direct WhatsApp Web to send to these failed contacts right now?",
                    "Fallback to Direct Web",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (openWebConfirm == MessageBoxResult.Yes)
                {
                    foreach (var f in failedRecipients)
                    {
                        LaunchDirectWhatsappWeb(f.phone, f.msg, imageAttachment);
                        RecordChatMessage(f.phone, f.recipient.FullName, f.msg, true, "Web Opened");
                        LogDispatch(f.recipient.FullName, f.phone, "Direct Web", "Fallback Web Opened", f.msg);
                        // Same 1.2-second spacing as the main web loop.
                        await Task.Delay(1200);
                    }
                }
            }
            else
            {
                MessageBox.Show($"Bulk WhatsApp dispatch completed!\n\nSuccessful: {successCount}\nFailed: {failCount}\n\nAll conversations have been updated in Live Customer Chat.", "Dispatch Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens a wa.me link with the text pre-filled through the shell's default URL handler. An
        /// image cannot travel in the link, so a local image file is put on the clipboard as a file
        /// drop for the user to paste. Launch exceptions propagate to the caller.
        /// </summary>
        private void LaunchDirectWhatsappWeb(string cleanPhone, string text, string imageUrl)
        {
            // UrlEncode turns spaces into "+" and escapes line breaks and symbols, so multi-line
            // messages survive in the query string.
            string encodedText = System.Web.HttpUtility.UrlEncode(text);
            string url = $"https://wa.me/{cleanPhone}?text={encodedText}";

            // Image URLs and missing files are skipped; only an existing local file goes to the
            // clipboard, and clipboard errors are ignored.
            if (!string.IsNullOrEmpty(imageUrl) && File.Exists(imageUrl))
            {
                try { Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { imageUrl }); } catch { }
            }

            // UseShellExecute is required to open a URL rather than an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        /// <summary>
        /// Sends one message through UltraMsg or the Meta Cloud API and returns success plus a
        /// status text instead of throwing. Any other provider returns failure with "Direct Web
        /// Mode configured", and network errors and timeouts become a "Dispatch Exception" result.
        /// </summary>
        private async Task<(bool IsSuccess, string StatusDescription)> SendViaApiGatewayAsync(string phone, string message, string imageUrl, string? providerOverride = null)
        {
            try
            {
                // A new HttpClient per call with a 20-second timeout; a timeout surfaces as an
                // exception and lands in the catch below.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(20);

                // The explicit provider wins; otherwise the saved provider is used, then UltraMsg.
                string provider = providerOverride ?? _settings.WhatsappApiProvider ?? "UltraMsg";

                if (provider == "UltraMsg")
                {
                    // UltraMsg needs both the instance id in the URL and the token in the form
                    // body.
                    if (string.IsNullOrWhiteSpace(_settings.WhatsappInstanceId) || string.IsNullOrWhiteSpace(_settings.WhatsappApiKey))
                        return (false, "Missing UltraMsg Token or Instance ID");

                    bool hasImage = !string.IsNullOrWhiteSpace(imageUrl);
                    // An image switches to the image endpoint, where the text becomes the caption
                    // instead of the body.
                    string endpoint = hasImage
                        ? $"https://api.ultramsg.com/{_settings.WhatsappInstanceId}/messages/image"
                        : $"https://api.ultramsg.com/{_settings.WhatsappInstanceId}/messages/chat";

                    string imgPayload = imageUrl;
                    // A local file is sent inline as a base64 data URI; anything else, such as a
                    // web URL, is passed as given. If reading fails, the raw path is sent instead.
                    if (hasImage && File.Exists(imageUrl))
                    {
                        try
                        {
                            byte[] imgBytes = File.ReadAllBytes(imageUrl);
                            // The MIME type is decided only by a ".png" extension; every other
                            // file is labelled JPEG.
                            string mime = imageUrl.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                            imgPayload = $"data:{mime};base64,{Convert.ToBase64String(imgBytes)}";
                        }
                        catch { }
                    }

                    // Sent as form-urlencoded fields; the token goes in the body rather than a
                    // header.
                    var requestParams = new Dictionary<string, string>
                    {
                        { "token", _settings.WhatsappApiKey },
                        { "to", phone }
                    };

                    if (hasImage)
                    {
                        requestParams["image"] = imgPayload;
                        requestParams["caption"] = message;
                    }
                    else
                    {
                        requestParams["body"] = message;
                    }

                    var content = new FormUrlEncodedContent(requestParams);

                    // UltraMsg status is judged from both the HTTP code and the body text.
                    var response = await client.PostAsync(endpoint, content);
                    string resBody = await response.Content.ReadAsStringAsync();

                    // A 2xx reply whose body contains an "error" key still counts as a failure,
                    // and the raw body is returned as the reason.
                    if (response.IsSuccessStatusCode && !resBody.Contains("\"error\""))
                    {
                        return (true, hasImage ? "Sent Image via UltraMsg" : "Sent via UltraMsg");
                    }
                    else
                    {
                        return (false, $"UltraMsg Error: {resBody}");
                    }
                }
                else if (provider == "MetaCloudAPI")
                {
                    // For Meta, the instance id setting holds the phone number id used in the URL,
                    // and the API key holds the access token.
                    if (string.IsNullOrWhiteSpace(_settings.WhatsappInstanceId) || string.IsNullOrWhiteSpace(_settings.WhatsappApiKey))
                        return (false, "Missing Meta Access Token or Phone Number ID");

                    // Graph API Version v18.0
                    string endpoint = $"https://graph.facebook.com/v18.0/{_settings.WhatsappInstanceId}/messages";
                    // Meta authenticates with a Bearer token header instead of a form field.
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _settings.WhatsappApiKey);

                    // In template mode, Meta sends the named approved template, and the composed
                    // message text is not included in the request.
                    bool useTemplate = _settings.WhatsappUseMetaTemplate;
                    string templateName = !string.IsNullOrWhiteSpace(_settings.WhatsappMetaTemplateName) ? _settings.WhatsappMetaTemplateName : "hello_world";
                    string langCode = !string.IsNullOrWhiteSpace(_settings.WhatsappMetaLanguageCode) ? _settings.WhatsappMetaLanguageCode : "en_US";

                    // ─── Meta Cloud API Payload Construction ───
                    // If image is attached, we use the 'image' message type which is more reliable
                    // for business-initiated chats if they haven't used a template.
                    // However, Meta's 24-hour rule still applies.

                    bool hasImage = !string.IsNullOrWhiteSpace(imageUrl);

                    // Exactly one of three payload shapes is chosen: template, image with caption,
                    // or plain text.
                    object messagePayload;
                    if (useTemplate)
                    {
                        var components = new List<object>();
                        // An image in template mode goes into a header component by link.
                        if (hasImage)
                        {
                            components.Add(new
                            {
                                type = "header",
                                parameters = new object[]
                                {
                                    new { type = "image", image = new { link = imageUrl } }
                                }
                            });
                        }

                        // Components is set to null when empty, so the serializer option below
                        // leaves it out of the JSON.
                        messagePayload = new
                        {
                            messaging_product = "whatsapp",
                            to = phone,
                            type = "template",
                            template = new
                            {
                                name = templateName,
                                language = new { code = langCode },
                                components = components.Count > 0 ? components : null
                            }
                        };
                    }
                    else
                    {
                        // Outside template mode, an image is sent by link with the message as its
                        // caption.
                        if (hasImage)
                        {
                            messagePayload = new
                            {
                                messaging_product = "whatsapp",
                                to = phone,
                                type = "image",
                                image = new
                                {
                                    link = imageUrl,
                                    caption = message
                                }
                            };
                        }
                        else
                        {
                            messagePayload = new
                            {
                                messaging_product = "whatsapp",
                                to = phone,
                                type = "text",
                                text = new { body = message }
                            };
                        }
                    }

                    // WhenWritingNull drops null properties from the anonymous types, which is
                    // what removes an empty components list.
                    string json = JsonSerializer.Serialize(messagePayload, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
                    var httpContent = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(endpoint, httpContent);
                    string resBody = await response.Content.ReadAsStringAsync();

                    // Same success rule as UltraMsg: 2xx and no "error" key in the body.
                    if (response.IsSuccessStatusCode && !resBody.Contains("\"error\""))
                    {
                        return (true, useTemplate ? $"Sent Meta Template ({templateName})" : "Sent via Meta Cloud API");
                    }
                    else
                    {
                        // Known error texts in the body are turned into readable reasons; the
                        // checks run in order and the first match wins. Unmatched errors return
                        // the raw body.
                        if (resBody.Contains("131047") || resBody.Contains("24 hours"))
                        {
                            return (false, "Meta 24h Policy (Customer has not replied in 24h. Use Approved Template or Direct Web)");
                        }
                        if (resBody.Contains("131030") || resBody.Contains("not in allowed list"))
                        {
                            return (false, "Meta Sandbox Mode (Recipient phone number not in verified test list)");
                        }
                        if (resBody.Contains("\"code\":190") || resBody.Contains("Session has expired"))
                        {
                            return (false, "Meta Access Token Expired (Please refresh token in Gateway settings)");
                        }
                        return (false, $"Meta Error: {resBody}");
                    }
                }

                // Reached for DirectWeb, Twilio or any unrecognised provider: nothing is sent and
                // the result is a failure.
                return (false, "Direct Web Mode configured");
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout or DNS failure, becomes a failed result so
                // callers can keep going.
                return (false, $"Dispatch Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a row to the dispatch log, shown at the top of the grid.
        /// </summary>
        private void LogDispatch(string recipientName, string phone, string mode, string status, string text)
        {
            // Text longer than 60 characters is cut to 60 and gets "..." appended, so a
            // 75-character message shows its first 60 characters plus the ellipsis.
            string excerpt = text.Length > 60 ? text.Substring(0, 60) + "..." : text;
            // Inserting at index 0 keeps the newest dispatch first in the grid.
            _dispatchLogs.Insert(0, new WhatsappLogItem
            {
                Timestamp = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"),
                RecipientName = recipientName,
                Phone = phone,
                Mode = mode,
                Status = status,
                Excerpt = excerpt
            });
        }

        // ─── INBOX & CONVERSATION MANAGEMENT METHODS ───

        private void LoadChatHistoryFromFile()
        {
            // Loads the inbox from the JSON file into the shared list, then removes a fixed set of
            // seeded sample messages. It runs at construction and again on every webhook event.
            try
            {
                if (File.Exists(ChatHistoryFile))
                {
                    string json = File.ReadAllText(ChatHistoryFile);
                    // Replaces the shared in-memory history with the file contents. A missing or
                    // unreadable file keeps whatever was already in memory, and an unreadable one
                    // is not saved over.
                    _chatHistory = JsonSerializer.Deserialize<List<WhatsappChatMessage>>(json) ?? new List<WhatsappChatMessage>();
                    // A successful read clears the flag, allowing saves again after an earlier
                    // failed read.
                    _chatHistoryFileUnreadable = false;
                }
            }
            catch { _chatHistoryFileUnreadable = true; }

            // Auto-cleanup: Remove any fake or dummy conversations from the initial seeding version
            int removed = _chatHistory.RemoveAll(m =>
                (m.CustomerPhone == "919876543210" || m.CustomerPhone == "+919876543210") &&
                (m.CustomerName == "John Doe" ||
                m.CustomerName == "Sara Ahmed" ||
                (m.CustomerName == "Rahul Sharma" && m.MessageText.Contains("party hall availability"))));

            // The file is rewritten only when sample entries were actually removed, so ordinary
            // loads do not write to disk.
            if (removed > 0)
            {
                SaveChatHistoryToFile();
            }
        }

        /// <summary>
        /// Creates the folder on first save. Write failures are ignored, so the in-memory history
        /// can run ahead of the file. A file that could not be read is left as it is.
        /// </summary>
        private void SaveChatHistoryToFile()
        {
            // While the last read failed, no save happens, so the in-memory list cannot overwrite
            // a file that might still hold data.
            if (_chatHistoryFileUnreadable) return;
            try
            {
                // The folder is created on the first save; CreateDirectory does nothing if it
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(ChatHistoryFile)!);
                // The whole history is rewritten on every save, indented, so file size and write
                // time grow with the number of messages.
                string json = JsonSerializer.Serialize(_chatHistory, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ChatHistoryFile, json);
            }
            catch { }
        }

        private void RecordChatMessage(string phone, string customerName, string message, bool isOutgoing, string status = "Sent")
        {
            // Normalizing here gives every message for a contact the same key, which conversation
            // grouping and the active-chat comparison rely on.
            string normalized = NormalizePhoneNumber(phone, _settings.WhatsappDefaultCountryCode);

            // CRITICAL: If name is missing or "Customer", automatically look up real name from Guest database
            if (string.IsNullOrEmpty(customerName) || customerName == "Customer")
            {
                // Blank or "Customer" names are replaced through the history and Guest lookup,
                // which returns a "Customer (…)" label when nothing is found.
                customerName = LookupCustomerName(normalized);
            }

            // Id is the list count plus one at the time of adding, not a stored counter, so it
            // depends on how many messages are currently held.
            var chatMsg = new WhatsappChatMessage
            {
                Id = _chatHistory.Count + 1,
                CustomerPhone = normalized,
                CustomerName = customerName,
                MessageText = message,
                IsOutgoing = isOutgoing,
                Timestamp = DateTime.Now,
                Status = status
            };
            // Each call saves the file and rebuilds the conversation list immediately.
            _chatHistory.Add(chatMsg);
            SaveChatHistoryToFile();
            RefreshConversationsList(TxtSearchChat?.Text?.Trim() ?? "");

            // The open thread reloads only when this message belongs to it.
            if (_activeChatPhone == normalized)
            {
                LoadActiveChatMessages(_activeChatPhone);
            }
        }

        /// <summary>
        /// Looks up customer name by matching last 10 digits of phone in chat history or Guest database.
        /// </summary>
        private string LookupCustomerName(string phone)
        {
            // Example: "919800000000" gives last10 "9800000000"; a shorter number is used whole.
            string phoneDigits = new string(phone.Where(char.IsDigit).ToArray());
            string last10 = phoneDigits.Length >= 10 ? phoneDigits.Substring(phoneDigits.Length - 10) : phoneDigits;

            // 1. Search chat history cache
            var historyMatch = _chatHistory.FirstOrDefault(m =>
                !string.IsNullOrEmpty(m.CustomerPhone) &&
                new string(m.CustomerPhone.Where(char.IsDigit).ToArray()).EndsWith(last10) &&
                !string.IsNullOrWhiteSpace(m.CustomerName) &&
                m.CustomerName != "Customer");

            // Chat history is checked before the database, and the earliest message with a real
            // name is used. A stored fallback label such as "Customer (…)" differs from
            // "Customer", so it also counts as a match.
            if (historyMatch != null)
                return historyMatch.CustomerName;

            // 2. Search Guest database
            try
            {
                // AsEnumerable makes the digit-stripping filter run in memory over every guest
                // row, since it cannot be turned into SQL.
                using (var db = new AppDbContext())
                {
                    // Guests with an empty mobile are skipped; the first match in query order
                    // wins.
                    var guest = db.Guests.AsEnumerable().FirstOrDefault(g =>
                        !string.IsNullOrEmpty(g.Mobile) &&
                        new string(g.Mobile.Where(char.IsDigit).ToArray()).EndsWith(last10));

                    if (guest != null && !string.IsNullOrWhiteSpace(guest.Name))
                        return guest.Name;
                }
            }
            catch { }

            // Fallback label: "Customer (9800000000)" for numbers with 10 or more digits,
            // otherwise the phone as it was passed.
            return $"Customer ({(last10.Length >= 10 ? last10 : phone)})";
        }

        private void RefreshConversationsList(string filter = "")
        {
            // Rebuilds the conversation list from _chatHistory, optionally filtered by a search
            // string. Does nothing until the list control exists.
            if (LbChatConversations == null) return;

            // Grouping is on the exact stored phone string, so the same number stored in two
            // formats appears as two conversations.
            var conversations = _chatHistory
                .GroupBy(m => m.CustomerPhone)
                .Select(g =>
                {
                    // The newest message in each group supplies the displayed name and excerpt;
                    // outgoing ones get a "You: " prefix.
                    var latest = g.OrderByDescending(m => m.Timestamp).First();
                    return new WhatsappConversationViewModel
                    {
                        CustomerPhone = g.Key,
                        CustomerName = latest.CustomerName,
                        LastMessageExcerpt = (latest.IsOutgoing ? "You: " : "") + latest.MessageText,
                        LastTimestamp = latest.Timestamp,
                        IsOutgoing = latest.IsOutgoing
                    };
                })
                .Where(c => string.IsNullOrEmpty(filter) ||
                            c.CustomerName.ToLower().Contains(filter.ToLower()) ||
                            c.CustomerPhone.Contains(filter))
                .OrderByDescending(c => c.LastTimestamp)
                .ToList();

            // A new list is assigned each time, and the counter shows the filtered count, not the
            // total.
            LbChatConversations.ItemsSource = conversations;
            if (TxtTotalChatsCount != null) TxtTotalChatsCount.Text = conversations.Count.ToString();

            // With no open chat, the first conversation is selected, which raises SelectionChanged
            // and opens it.
            if (string.IsNullOrEmpty(_activeChatPhone) && conversations.Count > 0)
            {
                LbChatConversations.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Opens the chosen conversation; a selection that is not a conversation, such as null
        /// after the list is replaced, is ignored.
        /// </summary>
        private void LbChatConversations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LbChatConversations.SelectedItem is WhatsappConversationViewModel selectedConv)
            {
                _activeChatPhone = selectedConv.CustomerPhone;
                if (TxtActiveChatName != null)
                {
                    TxtActiveChatName.Text = $"{selectedConv.CustomerName} ({FormatDisplayPhone(selectedConv.CustomerPhone)})";
                }
                if (TxtActiveChatStatus != null)
                {
                    TxtActiveChatStatus.Text = "🟢 Active Conversation Window";
                }
                LoadActiveChatMessages(_activeChatPhone);
            }
        }

        /// <summary>
        /// Shows every message whose phone ends in the same last 10 digits, oldest first. Unlike
        /// the grouped list, this also merges entries stored in different formats of one number.
        /// </summary>
        private void LoadActiveChatMessages(string phone)
        {
            if (IcChatMessages == null) return;

            // Example: active "919800000000" matches stored "919800000000" and "9800000000" alike.
            string phoneDigits = new string(phone.Where(char.IsDigit).ToArray());
            string last10 = phoneDigits.Length >= 10 ? phoneDigits.Substring(phoneDigits.Length - 10) : phoneDigits;

            var msgs = _chatHistory
                .Where(m => !string.IsNullOrEmpty(m.CustomerPhone) &&
                            new string(m.CustomerPhone.Where(char.IsDigit).ToArray()).EndsWith(last10))
                .OrderBy(m => m.Timestamp)
                .ToList();

            // Resetting to null before assigning forces the ItemsControl to rebuild its items.
            IcChatMessages.ItemsSource = null;
            IcChatMessages.ItemsSource = msgs;

            // Scrolls to the newest message.
            ScvChatHistory?.ScrollToEnd();
        }

        private void TxtSearchChat_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshConversationsList(TxtSearchChat?.Text?.Trim() ?? "");
        }

        private async void BtnSendReply_Click(object sender, RoutedEventArgs e)
        {
            await SendChatReplyAsync();
        }

        private async void TxtChatReply_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter sends the reply; Enter with Left Shift falls through to the TextBox. Only the
            // left Shift key is checked.
            if (e.Key == System.Windows.Input.Key.Enter && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
            {
                e.Handled = true;
                await SendChatReplyAsync();
            }
        }

        /// <summary>
        /// Sends the reply box text to the open conversation. It uses the API gateway when the mode
        /// is not Direct Web and an API key is saved; otherwise it opens WhatsApp Web.
        /// </summary>
        private async Task SendChatReplyAsync()
        {
            // A blank reply returns without any message.
            string replyText = TxtChatReply?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(replyText)) return;

            if (string.IsNullOrEmpty(_activeChatPhone))
            {
                MessageBox.Show("Please select a customer chat from the list on the left first.", "Select Chat", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var activeConv = LbChatConversations?.SelectedItem as WhatsappConversationViewModel;
            // The name comes from the selected conversation, falling back to the lookup when
            // nothing is selected.
            string customerName = activeConv?.CustomerName ?? LookupCustomerName(_activeChatPhone);

            int sendModeIndex = CmbSendMode?.SelectedIndex ?? 0;
            bool isDirectWeb = sendModeIndex == 0;
            string apiProvider = sendModeIndex == 2 ? "UltraMsg" : "MetaCloudAPI";

            _settings = SettingsManager.Load();
            // With no saved API key, a non-web mode quietly takes the WhatsApp Web branch below
            // instead of prompting.
            if (!isDirectWeb && !string.IsNullOrWhiteSpace(_settings.WhatsappApiKey))
            {
                var (success, statusMsg) = await SendViaApiGatewayAsync(_activeChatPhone, replyText, "", apiProvider);
                if (success)
                {
                    RecordChatMessage(_activeChatPhone, customerName, replyText, true, "Sent");
                    LogDispatch(customerName, _activeChatPhone, apiProvider, statusMsg, replyText);
                }
                else
                {
                    var fallback = MessageBox.Show(
                        $"⚠️ Gateway could not send reply:\n{statusMsg}\n\nWould you like to send via Direct WhatsApp Web instead?",
                        "Send Failed",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (fallback == MessageBoxResult.Yes)
                    {
                        LaunchDirectWhatsappWeb(_activeChatPhone, replyText, "");
                        RecordChatMessage(_activeChatPhone, customerName, replyText, true, "Web Opened");
                    }
                }
            }
            else
            {
                LaunchDirectWhatsappWeb(_activeChatPhone, replyText, "");
                RecordChatMessage(_activeChatPhone, customerName, replyText, true, "Web Opened");
                LogDispatch(customerName, _activeChatPhone, "Direct Web", "Web Opened", replyText);
            }

            // The box is cleared after either path.
            TxtChatReply?.Clear();
            LoadActiveChatMessages(_activeChatPhone);
        }

        /// <summary>
        /// Fills the reply box with the button's Tag text, replacing {BusinessName} and
        /// {ContactPhone}. Other placeholders are left as written, and the caret is moved to the
        /// end.
        /// </summary>
        private void BtnQuickReply_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string quickText)
            {
                if (TxtChatReply != null)
                {
                    // Uses the _settings snapshot as last loaded; company name is preferred over
                    // the software name.
                    string businessName = !string.IsNullOrWhiteSpace(_settings.CompanyName) ? _settings.CompanyName : _settings.SoftwareName;
                    string replaced = quickText.Replace("{BusinessName}", businessName).Replace("{ContactPhone}", _settings.CompanyContact ?? "");
                    TxtChatReply.Text = replaced;
                    TxtChatReply.Focus();
                    TxtChatReply.CaretIndex = TxtChatReply.Text.Length;
                }
            }
        }

        private async void BtnSyncIncomingMessages_Click(object sender, RoutedEventArgs e)
        {
            // A manual sync shows a result dialog even when nothing new arrived.
            await SyncIncomingMessagesFromGatewayAsync(false);
        }

        private void ChkAutoSync_Checked(object sender, RoutedEventArgs e)
        {
            // Only starts the timer; the tick handler also checks the checkbox.
            _autoSyncTimer?.Start();
        }

        private void ChkAutoSync_Unchecked(object sender, RoutedEventArgs e)
        {
            _autoSyncTimer?.Stop();
        }

        /// <summary>
        /// Pulls the latest messages from UltraMsg, adds any not already in the inbox as received
        /// messages, and returns how many were added. Nothing is fetched for other providers or
        /// without credentials, so the result is 0.
        /// </summary>
        private async Task<int> SyncIncomingMessagesFromGatewayAsync(bool silent = false)
        {
            int newRepliesCount = 0;
            try
            {
                _settings = SettingsManager.Load();
                string provider = _settings.WhatsappApiProvider ?? "DirectWeb";

                // UltraMsg is the only provider polled; the instance id and token must both be
                // set.
                if (provider == "UltraMsg" && !string.IsNullOrWhiteSpace(_settings.WhatsappInstanceId) && !string.IsNullOrWhiteSpace(_settings.WhatsappApiKey))
                {
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(15);

                    // The token travels in the query string. Only the first page of up to 50
                    // messages is requested, so older messages are not fetched.
                    string endpoint = $"https://api.ultramsg.com/{_settings.WhatsappInstanceId}/messages?token={_settings.WhatsappApiKey}&page=1&limit=50";
                    var response = await client.GetAsync(endpoint);

                    if (response.IsSuccessStatusCode)
                    {
                        string resBody = await response.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(resBody);
                        var root = doc.RootElement;

                        // Accepts either a bare JSON array or an object with a "messages" array;
                        // anything else adds nothing.
                        JsonElement messagesArray = root;
                        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("messages", out var mArr))
                        {
                            messagesArray = mArr;
                        }

                        if (messagesArray.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var msgElem in messagesArray.EnumerateArray())
                            {
                                // Missing or null fields become empty strings, and such messages
                                // are skipped below.
                                string from = msgElem.TryGetProperty("from", out var fr) ? fr.GetString() ?? "" : "";
                                string body = msgElem.TryGetProperty("body", out var bo) ? bo.GetString() ?? "" : "";
                                // The timestamp may arrive as a number or a numeric string of Unix
                                // seconds; other shapes leave it at 0.
                                long timestampL = 0;
                                if (msgElem.TryGetProperty("timestamp", out var ts))
                                {
                                    if (ts.ValueKind == JsonValueKind.Number) timestampL = ts.GetInt64();
                                    else if (long.TryParse(ts.GetString(), out long parsedTs)) timestampL = parsedTs;
                                }

                                // Unix seconds are converted to local time; a missing timestamp
                                // uses the current time.
                                DateTime msgTime = timestampL > 0 ? DateTimeOffset.FromUnixTimeSeconds(timestampL).LocalDateTime : DateTime.Now;

                                // Messages without text or sender, such as media-only ones, are
                                // skipped.
                                if (!string.IsNullOrWhiteSpace(body) && !string.IsNullOrWhiteSpace(from))
                                {
                                    // Skip messages already recorded in history
                                    string cleanSender = from.Replace("@c.us", "").Trim();
                                    // The sender has its "@c.us" suffix removed and is normalized,
                                    // so it matches the keys used by RecordChatMessage.
                                    string normalized = NormalizePhoneNumber(cleanSender, _settings.WhatsappDefaultCountryCode);

                                    // A message is treated as already stored when phone and text
                                    // match exactly and the times are less than 5 minutes apart.
                                    // Example: stored at 10:02 and fetched at 10:05 with the same
                                    // text is a duplicate.
                                    bool exists = _chatHistory.Any(m =>
                                        m.CustomerPhone == normalized &&
                                        m.MessageText == body &&
                                        Math.Abs((m.Timestamp - msgTime).TotalMinutes) < 5);

                                    if (!exists)
                                    {
                                        // Lookup customer name automatically
                                        string realName = LookupCustomerName(normalized);

                                        // Added straight to the list, bypassing RecordChatMessage,
                                        // so the file is written once after the loop instead of
                                        // per message.
                                        var chatMsg = new WhatsappChatMessage
                                        {
                                            Id = _chatHistory.Count + 1,
                                            CustomerPhone = normalized,
                                            CustomerName = realName,
                                            MessageText = body,
                                            IsOutgoing = false,
                                            Timestamp = msgTime,
                                            Status = "Received"
                                        };
                                        _chatHistory.Add(chatMsg);
                                        newRepliesCount++;
                                    }
                                }
                            }
                        }
                    }
                }

                // The file, list and open thread are refreshed only when something new was added.
                if (newRepliesCount > 0)
                {
                    SaveChatHistoryToFile();
                    RefreshConversationsList(TxtSearchChat?.Text?.Trim() ?? "");
                    if (!string.IsNullOrEmpty(_activeChatPhone))
                    {
                        LoadActiveChatMessages(_activeChatPhone);
                    }
                    // Silent runs from the timer never show dialogs.
                    if (!silent)
                    {
                        MessageBox.Show($"🔄 Sync Complete!\n\nReceived {newRepliesCount} new customer message(s) and updated inbox.", "Inbox Synced", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else if (!silent)
                {
                    MessageBox.Show("🔄 Live WhatsApp Shared Inbox is up to date!\n\nNo new customer replies found.", "Inbox Synced", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Parse and network errors are ignored in silent mode, and only shown as a note on
                // manual syncs.
                if (!silent) MessageBox.Show($"Gateway sync note: {ex.Message}", "Sync", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // An HTTP error status adds nothing and returns 0 without raising, so a manual sync
            // then reports the inbox as up to date.
            return newRepliesCount;
        }

        private void BtnLaunchDirectWhatsapp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the active contact's chat in WhatsApp without pre-filled text; launch failures
            // are ignored.
            if (string.IsNullOrEmpty(_activeChatPhone)) return;
            string normalized = NormalizePhoneNumber(_activeChatPhone, _settings.WhatsappDefaultCountryCode);
            // The number is normalized again, which leaves an already normalized value unchanged.
            string url = "https://wa.me/" + normalized;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        private void BtnClearCurrentChat_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_activeChatPhone)) return;
            var result = MessageBox.Show($"Are you sure you want to clear chat history for {_activeChatPhone}?", "Clear Chat", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Removal uses the exact stored key, while LoadActiveChatMessages matches on the
                // last 10 digits, so entries stored in another format of the same number stay
                // visible.
                _chatHistory.RemoveAll(m => m.CustomerPhone == _activeChatPhone);
                SaveChatHistoryToFile();
                LoadActiveChatMessages(_activeChatPhone);
                RefreshConversationsList(TxtSearchChat?.Text?.Trim() ?? "");
            }
        }

        // ─── REUSABLE MODAL OVERLAY CONTROLS ───
        private void OpenModal(Border modal)
        {
            // Shows the overlay with exactly one dialog: all six dialogs are hidden before the
            // requested one is shown, so any of them can be passed in.
            BdrModalOverlay.Visibility = Visibility.Visible;
            ModalQuickAdd.Visibility = Visibility.Collapsed;
            ModalNewChat.Visibility = Visibility.Collapsed;
            ModalRecordReply.Visibility = Visibility.Collapsed;
            ModalTestSend.Visibility = Visibility.Collapsed;
            ModalBotRules.Visibility = Visibility.Collapsed;
            ModalTestSimulator.Visibility = Visibility.Collapsed;
            // Must come after the hiding above, or the requested dialog would be hidden again.
            modal.Visibility = Visibility.Visible;
        }

        private void CloseModals()
        {
            // Hides the overlay and all six dialogs; cancel buttons and successful saves call
            // this.
            BdrModalOverlay.Visibility = Visibility.Collapsed;
            ModalQuickAdd.Visibility = Visibility.Collapsed;
            ModalNewChat.Visibility = Visibility.Collapsed;
            ModalRecordReply.Visibility = Visibility.Collapsed;
            ModalTestSend.Visibility = Visibility.Collapsed;
            ModalBotRules.Visibility = Visibility.Collapsed;
            ModalTestSimulator.Visibility = Visibility.Collapsed;
        }

        private void BtnModalCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseModals();
        }

        private void BtnQuickAddPhone_Click(object sender, RoutedEventArgs e)
        {
            // The quick-add fields are reset on every open, so earlier entries do not carry over.
            TxtModalQuickName.Text = "";
            TxtModalQuickPhone.Text = "";
            TxtModalQuickCategory.Text = "Direct Contact";
            TxtModalQuickPhoneHint.Text = "💡 Enter 10-digit number or with country code (e.g. 9800000000 or +91 9800000000)";
            OpenModal(ModalQuickAdd);
            TxtModalQuickName.Focus();
        }

        private void TxtModalQuickPhone_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Shows the live formatted number as the user types. Any non-empty result is labelled
            // valid, including short numbers that the add button will still reject.
            if (TxtModalQuickPhoneHint == null) return;
            string raw = TxtModalQuickPhone?.Text?.Trim() ?? "";
            string normalized = NormalizePhoneNumber(raw, _settings.WhatsappDefaultCountryCode);

            if (!string.IsNullOrEmpty(normalized))
            {
                TxtModalQuickPhoneHint.Text = $"Formatted: {FormatDisplayPhone(normalized)} (Valid for WhatsApp)";
            }
            else
            {
                TxtModalQuickPhoneHint.Text = "💡 Enter 10-digit number or with country code";
            }
        }

        private void BtnModalAddRecipient_Click(object sender, RoutedEventArgs e)
        {
            // Adds one typed contact to the top of the recipient list and, when the checkbox is
            // ticked, stores it as a guest. The contact is lost from the list when the audience is
            // reloaded, because LoadRecipients clears it.
            string name = TxtModalQuickName?.Text?.Trim() ?? "";
            string phone = TxtModalQuickPhone?.Text?.Trim() ?? "";
            string category = TxtModalQuickCategory?.Text?.Trim() ?? "Direct Contact";
            // A missing checkbox counts as ticked, so the contact is saved by default.
            bool saveToDb = ChkModalQuickSaveToDb?.IsChecked ?? true;

            string normalized = NormalizePhoneNumber(phone, _settings.WhatsappDefaultCountryCode);
            // At least 10 digits are needed after normalization, so a 10-digit local number passes
            // once the country code is added.
            if (string.IsNullOrEmpty(normalized) || normalized.Length < 10)
            {
                MessageBox.Show("Please enter a valid 10-12 digit mobile number.", "Invalid Phone", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank name becomes "Customer", which RecordChatMessage and the database save later
            // treat as replaceable.
            if (string.IsNullOrWhiteSpace(name)) name = "Customer";

            // Add to the top of the recipients list
            var newRec = new WhatsappRecipientViewModel
            {
                IsSelected = true,
                FullName = name,
                Phone = normalized,
                RoomNumber = category,
                Status = "Quick Added",
                PendingBalance = 0
            };

            // The filter is reapplied after inserting; a search that does not match the new
            // contact hides it from the grid and from sending.
            _allRecipients.Insert(0, newRec);
            ApplyFilter();

            // Save to database if requested
            if (saveToDb)
            {
                // The database save runs after the contact is already in the list, so a failure
                // here does not remove it.
                try
                {
                    using (var db = new AppDbContext())
                    {
                        // Check if phone already exists
                        string digits = new string(normalized.Where(char.IsDigit).ToArray());
                        string last10 = digits.Length >= 10 ? digits.Substring(digits.Length - 10) : digits;

                        // Duplicates are matched on the last 10 digits. An existing guest is left
                        // untouched. A database error is shown, and the recipient is still added
                        // to the list.
                        var exist = db.Guests.AsEnumerable().FirstOrDefault(g =>
                            !string.IsNullOrEmpty(g.Mobile) &&
                            new string(g.Mobile.Where(char.IsDigit).ToArray()).EndsWith(last10));

                        // A guest with a matching number is left as it is; only new numbers are
                        // inserted and saved.
                        if (exist == null)
                        {
                            var guest = new Guest
                            {
                                Name = name,
                                Mobile = normalized,
                                CreatedAt = DateTime.Now
                            };
                            db.Guests.Add(guest);
                            db.SaveChanges();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"The contact was not saved to the database: {ex.Message}", "Save Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            CloseModals();
            MessageBox.Show($"Added '{name}' ({FormatDisplayPhone(normalized)}) to dispatch list!", "Recipient Ready", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnStartNewChat_Click(object sender, RoutedEventArgs e)
        {
            TxtModalNewChatPhone.Text = "";
            TxtModalNewChatName.Text = "";
            TxtModalNewChatMessage.Text = "";
            OpenModal(ModalNewChat);
            TxtModalNewChatPhone.Focus();
        }

        /// <summary>
        /// Opens a conversation with a typed number and optionally sends a first message. It needs
        /// at least 10 digits after normalization, and a blank name is looked up.
        /// </summary>
        private async void BtnModalStartChat_Click(object sender, RoutedEventArgs e)
        {
            string phone = TxtModalNewChatPhone?.Text?.Trim() ?? "";
            string name = TxtModalNewChatName?.Text?.Trim() ?? "";
            string initialMsg = TxtModalNewChatMessage?.Text?.Trim() ?? "";

            string normalized = NormalizePhoneNumber(phone, _settings.WhatsappDefaultCountryCode);
            if (string.IsNullOrEmpty(normalized) || normalized.Length < 10)
            {
                MessageBox.Show("Please enter a valid 10-12 digit customer mobile number.", "Invalid Phone", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                // The lookup falls back to a "Customer (…)" label when the number is unknown.
                name = LookupCustomerName(normalized);
            }

            CloseModals();

            // Set before recording so RecordChatMessage reloads this conversation as the open one.
            _activeChatPhone = normalized;

            // With a first message, it is sent in the current send mode; without one, a
            // placeholder entry is added so the conversation exists in the list.
            if (!string.IsNullOrEmpty(initialMsg))
            {
                int sendModeIndex = CmbSendMode?.SelectedIndex ?? 0;

                bool isDirectWeb = sendModeIndex == 0;
                if (isDirectWeb)
                {
                    LaunchDirectWhatsappWeb(normalized, initialMsg, "");
                    RecordChatMessage(normalized, name, initialMsg, true, "Web Opened");
                }
                else
                {
                    string prov = sendModeIndex == 2 ? "UltraMsg" : "MetaCloudAPI";
                    var (success, _) = await SendViaApiGatewayAsync(normalized, initialMsg, "", prov);
                    // A failed gateway send is still recorded, with status "Failed" and no
                    // fallback prompt.
                    RecordChatMessage(normalized, name, initialMsg, true, success ? "Sent" : "Failed");
                }
            }
            else
            {
                // The placeholder is added only for a number with no stored messages, matched on
                // the exact normalized key.
                bool exists = _chatHistory.Any(m => m.CustomerPhone == normalized);
                if (!exists)
                {
                    RecordChatMessage(normalized, name, "Started conversation", true, "New");
                }
            }

            // The search filter is not reapplied here, so the list shows every conversation.
            RefreshConversationsList();
            if (TxtActiveChatName != null)
            {
                TxtActiveChatName.Text = $"{name} ({FormatDisplayPhone(normalized)})";
            }
            LoadActiveChatMessages(normalized);
        }

        private void BtnRecordReply_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user type in a reply the customer sent outside the app, for the open
            // conversation.
            if (string.IsNullOrEmpty(_activeChatPhone))
            {
                MessageBox.Show("Please select a customer chat from the list first.", "Select Chat", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var activeConv = LbChatConversations?.SelectedItem as WhatsappConversationViewModel;
            // Name from the selected conversation, or from the lookup when none is selected.
            string name = activeConv?.CustomerName ?? LookupCustomerName(_activeChatPhone);

            TxtModalReplyContactName.Text = $"Customer: {name}";
            TxtModalReplyContactPhone.Text = $"Phone: {FormatDisplayPhone(_activeChatPhone)}";
            TxtModalReplyText.Text = "";
            OpenModal(ModalRecordReply);
            TxtModalReplyText.Focus();
        }

        private void BtnModalSaveReply_Click(object sender, RoutedEventArgs e)
        {
            string reply = TxtModalReplyText?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(reply))
            {
                MessageBox.Show("Please enter the customer's reply text.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var activeConv = LbChatConversations?.SelectedItem as WhatsappConversationViewModel;
            string name = activeConv?.CustomerName ?? LookupCustomerName(_activeChatPhone);

            // Stored as incoming with status "Received", under the active chat's phone.
            RecordChatMessage(_activeChatPhone, name, reply, false, "Received");
            CloseModals();
        }

        private void LbTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the chosen template into the editor fields; a missing image shows as blank.
            if (LbTemplates.SelectedItem is WhatsappTemplateItem tpl)
            {
                TxtTplTitle.Text = tpl.Title;
                TxtTplBody.Text = tpl.Body;
                if (TxtTplImageUrl != null) TxtTplImageUrl.Text = tpl.ImageUrl ?? "";
            }
        }

        private void BtnBrowseTplImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Template Image Attachment",
                Filter = "Image Files (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp|All Files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                TxtTplImageUrl.Text = dialog.FileName;
            }
        }

        private void BtnSaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Saves the editor as a template. A title is required, plus a body or an image.
            string title = TxtTplTitle.Text.Trim();
            string body = TxtTplBody.Text.Trim();
            string imageUrl = TxtTplImageUrl?.Text?.Trim() ?? "";

            if (string.IsNullOrEmpty(title) || (string.IsNullOrEmpty(body) && string.IsNullOrEmpty(imageUrl)))
            {
                MessageBox.Show("Please enter a title and either a message body or image for the template.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reloads settings so the save starts from the stored template list.
            _settings = SettingsManager.Load();
            if (_settings.WhatsappTemplates == null)
                _settings.WhatsappTemplates = new List<WhatsappTemplateItem>();

            // Titles match case-insensitively, so "Welcome" updates an existing "welcome" instead
            // of adding a second template.
            var existing = _settings.WhatsappTemplates.FirstOrDefault(t => t.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Body = body;
                existing.ImageUrl = imageUrl;
            }
            else
            {
                _settings.WhatsappTemplates.Add(new WhatsappTemplateItem { Title = title, Body = body, ImageUrl = imageUrl });
            }

            SettingsManager.Save(_settings);
            // LoadTemplates refreshes both the combo and the list without overwriting the message
            // body.
            LoadTemplates();
            MessageBox.Show("Template saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnDeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the template selected in the list after a confirmation.
            if (LbTemplates.SelectedItem is WhatsappTemplateItem tpl)
            {
                var confirm = MessageBox.Show($"Delete template '{tpl.Title}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm == MessageBoxResult.Yes)
                {
                    _settings = SettingsManager.Load();
                    // Deletion matches titles exactly and case-sensitively, unlike the save
                    // lookup, and removes every template with that title.
                    _settings.WhatsappTemplates?.RemoveAll(t => t.Title == tpl.Title);
                    SettingsManager.Save(_settings);
                    LoadTemplates();
                    TxtTplTitle.Clear(); TxtTplBody.Clear();
                    if (TxtTplImageUrl != null) TxtTplImageUrl.Clear();
                }
            }
        }

        private void BtnClearLogs_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the in-memory log; the chat history and file are not changed.
            _dispatchLogs.Clear();
        }
    }
}
