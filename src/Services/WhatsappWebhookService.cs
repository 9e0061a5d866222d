/*
 * Runs a loopback HTTP endpoint for WhatsApp Cloud API webhooks, turns each incoming message into
 * a chat-history entry and a UI event, and can answer it through the Cloud API. Requests flow from
 * StartListener's background loop into ProcessContextAsync, which answers subscription checks, or
 * checks and acknowledges POSTs before handing the JSON to ProcessWebhookPayloadAsync and then to
 * HandleIncomingCustomerMessageAsync; the simulator enters at that last step. Replies come from
 * the settings' keyword rules or a greeting menu, are sent over HTTPS and are recorded on success.
 * A cloudflared child process exposes the port publicly and reports its URL through its output.
 * All state lives in the one shared instance, and chat history is a single JSON file guarded by
 * one lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Rooms.Helpers;
using Rooms.Models;
using Rooms.Data;

namespace Rooms.Services
{
    /// <summary>
    /// Autonomous WhatsApp Webhook & Auto-Reply Chatbot Service
    /// Hosts a local .NET HttpListener listening for Meta Cloud API JSON payloads.
    /// Integrates with Cloudflare Quick Tunnels to expose a public HTTPS Webhook URL.
    /// </summary>
    public class WhatsappWebhookService
    {
        /// <summary>
        /// Lazy in its default mode builds the instance once, even when first touched from several
        /// threads; the private constructor keeps it the only instance.
        /// </summary>
        private static readonly Lazy<WhatsappWebhookService> _instance =
            new Lazy<WhatsappWebhookService>(() => new WhatsappWebhookService());

        /// <summary>
        /// History is one JSON file under the user's local application data folder, read and
        /// rewritten whole on every access.
        /// </summary>
        private static readonly string ChatHistoryFile =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "RoomsBookingManager", "whatsapp_chats.json");
        /// <summary>
        /// Guards every read and write of the history file; Monitor locks are reentrant, so
        /// RecordChatMessage can call LoadChatHistory and SaveChatHistory while it already holds
        /// the lock.
        /// </summary>
        private readonly object _fileLock = new object();

        /// <summary>
        /// StartListener creates the listener and its cancellation source, and StopListener sets
        /// both back to null.
        /// </summary>
        private HttpListener? _listener;
        private CancellationTokenSource? _listenerCts;
        /// <summary>
        /// Running cloudflared child process; null when no tunnel has been started or after
        /// StopTunnel, and IsTunnelRunning also reads false once it has exited on its own.
        /// </summary>
        private Process? _cloudflareProcess;

        public static WhatsappWebhookService Instance => _instance.Value;

        // State Properties
        public bool IsListening { get; private set; } = false;
        public bool IsTunnelRunning => _cloudflareProcess != null && !_cloudflareProcess.HasExited;
        /// <summary>
        /// Stays 5055 until StartListener runs; a non-positive port passed there also falls back to
        /// 5055.
        /// </summary>
        public int ListeningPort { get; private set; } = 5055;
        /// <summary>
        /// Filled from cloudflared's output with /webhook/ appended, and emptied by StopTunnel.
        /// </summary>
        public string PublicTunnelUrl { get; private set; } = string.Empty;
        public DateTime? LastWebhookReceived { get; private set; } = null;
        /// <summary>
        /// These counters only grow over the life of the instance; nothing here resets them.
        /// </summary>
        public int TotalIncomingReceived { get; private set; } = 0;
        public int TotalBotRepliesSent { get; private set; } = 0;

        // Events for UI Real-Time Updates
        public event Action<WhatsappIncomingMessageEventArgs>? OnMessageReceived;
        /// <summary>
        /// Raised through DispatchEvent, so while a WPF application is running the handlers execute
        /// on its UI thread.
        /// </summary>
        public event Action<WhatsappBotReplyEventArgs>? OnBotReplied;
        /// <summary>
        /// Raised on the UI thread when a tunnel URL is found, but directly on the caller's thread
        /// by StartTunnel's failure paths and by StopTunnel.
        /// </summary>
        public event Action<bool, string>? OnTunnelStatusChanged;
        /// <summary>
        /// Every Log call raises this through DispatchEvent; with no subscriber the message is
        /// simply dropped.
        /// </summary>
        public event Action<string>? OnLog;

        private WhatsappWebhookService()
        {
        }

        // =========================================================
        // 1. HTTP LISTENER ENGINE
        // =========================================================

        public void StartListener(int port, string verifyToken)
        {
            // Any previous listener is torn down first, so a second call replaces it instead of
            // adding another; this also logs a stop message even on the very first start.
            StopListener();
            try
            {
                // Example: port 0 or -1 binds 5055, while 8080 binds 8080.
                ListeningPort = port > 0 ? port : 5055;
                _listenerCts = new CancellationTokenSource();
                _listener = new HttpListener();
                // Both prefixes are loopback hosts, so only local clients reach the listener
                // directly; public traffic comes through the tunnel, which sends Host: localhost
                // so that it matches the first prefix.
                _listener.Prefixes.Add($"http://localhost:{ListeningPort}/");
                _listener.Prefixes.Add($"http://127.0.0.1:{ListeningPort}/");
                _listener.Start();
                IsListening = true;
                
                // Token and listener are copied into locals so the loop keeps using these objects
                // after StopListener nulls the fields.
                var token = _listenerCts.Token;
                var listener = _listener;
                // The loop runs on the thread pool and this method returns at once; anything that
                // goes wrong inside the loop only shows up through Log.
                Task.Run(() => ListenLoopAsync(listener, verifyToken, token), token);
                Log($"🟢 Webhook listener started on port {ListeningPort}");
            }
            catch (Exception ex)
            {
                // Any exception, such as the port being taken, leaves IsListening false and is
                // reported only through Log, never thrown to the caller.
                IsListening = false;
                Log($"🔴 Failed to start webhook listener on port {port}: {ex.Message}");
            }
        }

        public void StopListener()
        {
            try
            {
                // Cancelling first makes the loop condition fail; Stop then makes the pending
                // GetContextAsync throw, and the loop treats that as its exit.
                _listenerCts?.Cancel();
                if (_listener != null && _listener.IsListening)
                {
                    _listener.Stop();
                    _listener.Close();
                }
            }
            catch { }
            finally
            {
                // The fields are cleared even when shutdown threw, so the next StartListener
                // begins from nothing.
                _listener = null;
                _listenerCts = null;
                IsListening = false;
                Log("Webhook listener stopped.");
            }
        }

        private async Task ListenLoopAsync(HttpListener listener, string verifyToken, CancellationToken ct)
        {
            // Cancellation is only checked between requests; a GetContextAsync that is still
            // waiting is ended by stopping the listener instead.
            while (!ct.IsCancellationRequested && listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    // Each request is handled without being awaited, so a slow one does not hold
                    // up accepting the next; its errors are caught inside ProcessContextAsync.
                    _ = ProcessContextAsync(context, verifyToken);
                }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    // Any other error is logged and the loop keeps accepting requests.
                    Log("Listener error: " + ex.Message);
                }
            }
        }

        private async Task ProcessContextAsync(HttpListenerContext context, string verifyToken)
        {
            try
            {
                var req = context.Request;
                var resp = context.Response;

                // GET does two jobs: subscription verification when hub.mode is subscribe, and a
                // plain-text status page for anything else.
                if (req.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
                {
                    string? mode = req.QueryString["hub.mode"];
                    string? token = req.QueryString["hub.verify_token"] ?? "";
                    string? challenge = req.QueryString["hub.challenge"] ?? "";

                    // Example: GET /?hub.mode=subscribe&hub.verify_token=abc&hub.challenge=123
                    // with verifyToken abc returns 200 with the body 123; any other token gets 403
                    // and no body.
                    if (mode == "subscribe")
                    {
                        if (token == verifyToken)
                        {
                            // A missing challenge is echoed as an empty body with status 200.
                            byte[] challengeBytes = Encoding.UTF8.GetBytes(challenge);
                            resp.StatusCode = 200;
                            resp.ContentType = "text/plain";
                            resp.ContentLength64 = challengeBytes.Length;
                            await resp.OutputStream.WriteAsync(challengeBytes, 0, challengeBytes.Length);
                            resp.OutputStream.Close();
                            Log("✅ Meta Webhook verification succeeded! Challenge responded.");
                        }
                        else
                        {
                            resp.StatusCode = 403;
                            resp.Close();
                            Log($"⚠️ Meta Webhook verification failed. Token mismatch: got '{token}'");
                        }
                    }
                    else
                    {
                        // Health check root endpoint
                        string infoResponse = $"WhatsApp Webhook Listener is Active & Ready!\nPort: {ListeningPort}\nTunnel: {PublicTunnelUrl}\nStatus: Listening";
                        byte[] rootBytes = Encoding.UTF8.GetBytes(infoResponse);
                        resp.StatusCode = 200;
                        resp.ContentType = "text/plain";
                        resp.ContentLength64 = rootBytes.Length;
                        await resp.OutputStream.WriteAsync(rootBytes, 0, rootBytes.Length);
                        resp.OutputStream.Close();
                    }
                }
                else if (req.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    // Webhook Message Received!
                    using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
                    // The whole body is read before anything is written back, because the
                    // signature check needs it.
                    string bodyJson = await reader.ReadToEndAsync();

                    // With the Meta app secret set, only a payload signed with it in
                    // X-Hub-Signature-256 is taken.
                    string? appSecret = SettingsManager.Load().WhatsappWebhookAppSecret;
                    // With no app secret configured, the signature check is skipped and every POST
                    // is accepted.
                    if (!string.IsNullOrWhiteSpace(appSecret))
                    {
                        // The expected header value is sha256= followed by the lowercase hex
                        // HMAC-SHA256 of the body, keyed with the app secret; the body bytes come
                        // from re-encoding the text just read with the request's content encoding.
                        string expected = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(appSecret), req.ContentEncoding.GetBytes(bodyJson))).ToLowerInvariant();
                        // FixedTimeEquals does not stop at the first differing byte and returns
                        // false when the lengths differ, so a missing header, read as empty, is
                        // refused.
                        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(req.Headers["X-Hub-Signature-256"] ?? ""), Encoding.ASCII.GetBytes(expected)))
                        {
                            resp.StatusCode = 401;
                            resp.Close();
                            Log("⚠️ Webhook payload refused: its signature does not match the app secret.");
                            return;
                        }
                    }

                    // Acknowledge Meta server immediately with HTTP 200 OK
                    resp.StatusCode = 200;
                    // The 200 reply is written and closed before any parsing, so the sender gets
                    // its acknowledgement even when the payload is malformed or the auto-reply
                    // takes seconds.
                    byte[] okBytes = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
                    resp.ContentType = "application/json";
                    resp.ContentLength64 = okBytes.Length;
                    await resp.OutputStream.WriteAsync(okBytes, 0, okBytes.Length);
                    resp.OutputStream.Close();

                    // An empty body is acknowledged but is neither timestamped nor parsed.
                    if (!string.IsNullOrWhiteSpace(bodyJson))
                    {
                        LastWebhookReceived = DateTime.Now;
                        // Not awaited, so parsing, history writes and any reply all run after this
                        // request has finished.
                        _ = ProcessWebhookPayloadAsync(bodyJson);
                    }
                }
                else
                {
                    // Methods other than GET and POST get 405 with no body.
                    resp.StatusCode = 405;
                    resp.Close();
                }
            }
            catch (Exception ex)
            {
                Log("Context handling error: " + ex.Message);
            }
        }

        /// <summary>
        /// Public so a caller can pass in a raw payload directly; a level with the wrong shape is
        /// skipped with return or continue, and only an exception ends the whole payload.
        /// </summary>
        public async Task ProcessWebhookPayloadAsync(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Meta Cloud API payload structure:
                // { "entry": [ { "changes": [ { "value": { "messages": [...], "contacts": [ { "profile": { "name": "..." } } ] } } ] } ]
                if (!root.TryGetProperty("entry", out var entries) || entries.ValueKind != JsonValueKind.Array) return;

                foreach (var entry in entries.EnumerateArray())
                {
                    if (!entry.TryGetProperty("changes", out var changes) || changes.ValueKind != JsonValueKind.Array) continue;

                    foreach (var change in changes.EnumerateArray())
                    {
                        if (!change.TryGetProperty("value", out var valObj)) continue;

                        // One sender name covers each change: the first contact's profile name, or
                        // Customer, applies to every message in that change.
                        string senderProfileName = "Customer";
                        if (valObj.TryGetProperty("contacts", out var contacts) && contacts.ValueKind == JsonValueKind.Array)
                        {
                            var firstContact = contacts.EnumerateArray().FirstOrDefault();
                            if (firstContact.TryGetProperty("profile", out var profile) && 
                                profile.TryGetProperty("name", out var nameProp))
                            {
                                senderProfileName = nameProp.GetString() ?? "Customer";
                            }
                        }

                        if (!valObj.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array) continue;

                        // Messages are handled one after another and each is awaited, so replies
                        // to one payload go out in order.
                        foreach (var msgObj in messages.EnumerateArray())
                        {
                            string rawFrom = msgObj.TryGetProperty("from", out var fromProp) ? (fromProp.GetString() ?? "") : "";
                            
                            // Extract text message body or button reply
                            string incomingText = "";
                            // A text body comes first, then a button reply's text; any other
                            // message that has a type becomes a placeholder such as [image
                            // attachment].
                            if (msgObj.TryGetProperty("text", out var textObj) && textObj.TryGetProperty("body", out var bodyProp))
                            {
                                incomingText = bodyProp.GetString() ?? "";
                            }
                            else if (msgObj.TryGetProperty("button", out var btnObj) && btnObj.TryGetProperty("text", out var btnTextProp))
                            {
                                incomingText = btnTextProp.GetString() ?? "";
                            }
                            else if (msgObj.TryGetProperty("type", out var typeProp))
                            {
                                incomingText = $"[{typeProp.GetString()} attachment]";
                            }

                            // A message with no sender, or with none of those three shapes, is
                            // skipped.
                            if (string.IsNullOrWhiteSpace(rawFrom) || string.IsNullOrWhiteSpace(incomingText)) continue;

                            // An exception escaping from here, such as a failed history read while
                            // recording, stops the rest of this payload through the outer catch.
                            await HandleIncomingCustomerMessageAsync(rawFrom, senderProfileName, incomingText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Payload parse error: " + ex.Message);
            }
        }

        // =========================================================
        // 2. AUTO-REPLY ENGINE
        // =========================================================

        public async Task HandleIncomingCustomerMessageAsync(string rawPhone, string senderProfileName, string messageText)
        {
            // Settings are reloaded for every message, so changes to rules or credentials apply to
            // the next message without a restart.
            var settings = SettingsManager.Load();
            // The phone is normalized before anything else, so history, the name lookup and the
            // reply all key on the same digit string.
            string cleanPhone = NormalizePhoneNumber(rawPhone, settings.WhatsappDefaultCountryCode);
            string customerName = LookupCustomerName(cleanPhone, senderProfileName);

            TotalIncomingReceived++;
            Log($"📥 Incoming Message from {customerName} ({cleanPhone}): {messageText}");

            // The incoming message is stored before the auto-reply check; it is not outgoing, so
            // it never counts as a recent bot reply.
            var chatMsg = RecordChatMessage(cleanPhone, customerName, messageText, false, "Received");

            // Raised before any reply is decided, so the UI shows the message even when auto-reply
            // is off or the reply fails.
            DispatchEvent(() => OnMessageReceived?.Invoke(new WhatsappIncomingMessageEventArgs
            {
                CustomerPhone = cleanPhone,
                CustomerName = customerName,
                MessageText = messageText,
                Timestamp = DateTime.Now,
                ChatMessage = chatMsg
            }));

            // Check if Auto-Reply is active
            if (settings.WhatsappAutoReplyEnabled)
            {
                // Awaited, so the caller's task includes the 1.2 second pause and the send.
                await EvaluateAndSendAutoReplyAsync(cleanPhone, customerName, messageText, settings);
            }
        }

        private async Task EvaluateAndSendAutoReplyAsync(string cleanPhone, string customerName, string incomingText, AppSettings settings)
        {
            try
            {
                // Trimming and lowercasing make all matching case-insensitive and ignore
                // surrounding spaces.
                string lowerQuery = incomingText.Trim().ToLowerInvariant();
                string? matchedKeyword = null;
                string? finalReply = null;

                // 1. Check custom user-defined keyword rules first
                if (settings.WhatsappAutoReplyRules != null && settings.WhatsappAutoReplyRules.Count > 0)
                {
                    // Enabled rules are tried in list order and the first hit wins.
                    foreach (var rule in settings.WhatsappAutoReplyRules.Where(r => r.IsEnabled))
                    {
                        // One rule can hold several keywords separated by comma, semicolon or
                        // pipe, with empty pieces dropped; for example '1, rooms|tariff' yields 1,
                        // rooms and tariff.
                        var splitKeywords = rule.Keyword.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // Keywords of three or more characters match anywhere in the text, so
                        // rooms matches both 'any rooms free' and 'bathrooms'.
                        bool hit = splitKeywords.Any(k =>
                        {
                            string kw = k.ToLowerInvariant();
                            // Example: the keyword 1 matches 'option 1 please' through the
                            // word-boundary regex but does not match '101'.
                            if (kw.Length <= 2)
                            {
                                // Use exact match or word boundary match for short digits to prevent substring bugs
                                return lowerQuery == kw || System.Text.RegularExpressions.Regex.IsMatch(lowerQuery, $@"\b{System.Text.RegularExpressions.Regex.Escape(kw)}\b");
                            }
                            else
                            {
                                // For textual keywords, plain containment is safe and handy
                                return lowerQuery.Contains(kw);
                            }
                        });

                        if (hit)
                        {
                            // The whole keyword string of the rule, not the piece that matched, is
                            // reported as MatchedKeyword.
                            matchedKeyword = rule.Keyword;
                            finalReply = rule.ResponseMessage;
                            break;
                        }
                    }
                }

                // 2. Default greeting fallback (when new user messages Hi/Hello/Menu or no rules hit)
                if (string.IsNullOrEmpty(finalReply))
                {
                    // A greeting must be the entire trimmed message; 'hi there' does not count as
                    // one.
                    bool isGreeting = lowerQuery is "hi" or "hello" or "start" or "hey" or "help" or "menu" or "namaste" or "good morning" or "good evening";
                    
                    // Even without a greeting word, a customer with no bot reply in the last four
                    // hours gets the menu; inside that window, a message that matches no rule gets
                    // no reply.
                    if (isGreeting || !HasRecentBotReply(cleanPhone, TimeSpan.FromHours(4)))
                    {
                        matchedKeyword = "Greeting / Menu";
                        // An empty or whitespace greeting setting falls back to the built-in menu
                        // text.
                        finalReply = string.IsNullOrWhiteSpace(settings.WhatsappAutoReplyGreeting)
                            ? "Hello {GuestName}! Welcome to {BusinessName} 🏨\nHow may we assist you today?\n\n1️⃣ Rooms & Tariff\n2️⃣ WiFi Access\n3️⃣ Food & Dining\n4️⃣ Location & Directions\n\nReply with a number or your query!"
                            : settings.WhatsappAutoReplyGreeting;
                    }
                }

                if (string.IsNullOrEmpty(finalReply)) return; // No auto reply matched this query

                // CompanyName is preferred, and SoftwareName fills {BusinessName} and {HotelName}
                // when it is blank. The placeholders below are plain case-sensitive replacements,
                // so {guestname} stays as typed; they are also filled inside rule responses.
                string hotelName = !string.IsNullOrWhiteSpace(settings.CompanyName) ? settings.CompanyName : settings.SoftwareName;

                // Render dynamic variables
                finalReply = finalReply
                    .Replace("{GuestName}", customerName)
                    .Replace("{CustomerName}", customerName)
                    .Replace("{BusinessName}", hotelName)
                    .Replace("{HotelName}", hotelName)
                    .Replace("{ContactPhone}", settings.CompanyContact ?? "")
                    .Replace("{CompanyAddress}", settings.CompanyAddress ?? "");

                // The pause comes before the send and is awaited, so it delays only this message's
                // processing.
                await Task.Delay(1200); // Realistic responsive delay

                var (success, info) = await SendMetaCloudMessageAsync(cleanPhone, finalReply, settings);
                if (success)
                {
                    TotalBotRepliesSent++;
                    Log("🤖 Live Auto-Reply sent to " + cleanPhone + ": " + info);

                    // Only a successful send is written to history, with status Bot Replied, which
                    // is what HasRecentBotReply counts; a failed send leaves no history entry.
                    var botMsg = RecordChatMessage(cleanPhone, customerName, finalReply, true, "Bot Replied");

                    DispatchEvent(() => OnBotReplied?.Invoke(new WhatsappBotReplyEventArgs
                    {
                        CustomerPhone = cleanPhone,
                        CustomerName = customerName,
                        IncomingQuery = incomingText,
                        ReplyText = finalReply,
                        Success = true,
                        MatchedKeyword = matchedKeyword ?? "",
                        ChatMessage = botMsg
                    }));
                }
                else
                {
                    Log("⚠️ Auto-Reply dispatch failed: " + info);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends up here, including a history read failure from
                // HasRecentBotReply, and then no reply is sent.
                Log("Auto-reply engine error: " + ex.Message);
            }
        }

        private async Task<(bool success, string info)> SendMetaCloudMessageAsync(string phone, string message, AppSettings settings)
        {
            // WhatsappInstanceId is used as the sending phone number ID in the URL and
            // WhatsappApiKey as the bearer token; without both, nothing is sent.
            if (string.IsNullOrWhiteSpace(settings.WhatsappInstanceId) || string.IsNullOrWhiteSpace(settings.WhatsappApiKey))
            {
                return (false, "Missing Meta Access Token or Phone Number ID");
            }

            try
            {
                // A new client is made for each send with a 20 second timeout; a timeout surfaces
                // as an exception and is returned as a failure.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(20);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.WhatsappApiKey);
                string url = $"https://graph.facebook.com/v18.0/{settings.WhatsappInstanceId}/messages";

                // The anonymous object serializes to the Cloud API text-message shape with exactly
                // these lowercase property names.
                var payload = new
                {
                    messaging_product = "whatsapp",
                    to = phone,
                    type = "text",
                    text = new { body = message }
                };

                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content);
                var respJson = await response.Content.ReadAsStringAsync();

                // Success needs a 2xx status and a body without the text "error"; in every other
                // case the raw response body is returned as info.
                if (response.IsSuccessStatusCode && !respJson.Contains("\"error\""))
                {
                    return (true, "Live Reply Delivered");
                }
                return (false, "Meta Error: " + respJson);
            }
            catch (Exception ex)
            {
                // Network errors and timeouts become (false, message) rather than exceptions.
                return (false, ex.Message);
            }
        }

        // =========================================================
        // 3. CLOUDFLARE QUICK TUNNEL ENGINE
        // =========================================================

        public void StartTunnel(int port)
        {
            // Any running tunnel is stopped first, which also empties PublicTunnelUrl and raises a
            // stopped status.
            StopTunnel();
            string? exePath = FindCloudflaredExe();
            
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                Log("⚠️ cloudflared.exe not found in tools folder.");
                OnTunnelStatusChanged?.Invoke(false, "cloudflared.exe not found");
                return;
            }

            try
            {
                // Ends every process named cloudflared on the machine, not only ones this instance
                // started, before launching a new one.
                KillOrphanCloudflaredProcesses();

                // Opens a quick tunnel to the local port; the localhost Host header lets forwarded
                // requests match the listener's localhost prefix, and the output is redirected so
                // the URL can be read from it.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = $"tunnel --url http://localhost:{port} --http-host-header localhost",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                _cloudflareProcess = new Process { StartInfo = startInfo };

                // These handlers run on thread-pool threads as lines arrive; cloudflared may print
                // the URL on either stream, so both handlers look for it.
                _cloudflareProcess.OutputDataReceived += new DataReceivedEventHandler((s, args) =>
                {
                    if (string.IsNullOrWhiteSpace(args.Data)) return;
                    
                    // Cloudflared prints: https://random-name-word.trycloudflare.com
                    var match = Regex.Match(args.Data, @"https://[a-zA-Z0-9\-\.]+\.trycloudflare\.com");
                    if (match.Success)
                    {
                        PublicTunnelUrl = match.Value.TrimEnd('/') + "/webhook/";
                        Log("🌐 Cloudflare Public Tunnel URL: " + PublicTunnelUrl);
                        DispatchEvent(() => OnTunnelStatusChanged?.Invoke(true, PublicTunnelUrl));
                    }
                });

                // Same matching as the output handler; a later matching line overwrites the URL
                // and raises the event again.
                _cloudflareProcess.ErrorDataReceived += new DataReceivedEventHandler((s, args) =>
                {
                    if (string.IsNullOrWhiteSpace(args.Data)) return;
                    var match = Regex.Match(args.Data, @"https://[a-zA-Z0-9\-\.]+\.trycloudflare\.com");
                    if (match.Success)
                    {
                        PublicTunnelUrl = match.Value.TrimEnd('/') + "/webhook/";
                        Log("🌐 Cloudflare Public Tunnel URL: " + PublicTunnelUrl);
                        DispatchEvent(() => OnTunnelStatusChanged?.Invoke(true, PublicTunnelUrl));
                    }
                });

                // The BeginReadLine calls must follow Start; the URL only arrives later through
                // the handlers, so this method returns before it is known.
                _cloudflareProcess.Start();
                _cloudflareProcess.BeginOutputReadLine();
                _cloudflareProcess.BeginErrorReadLine();
                Log("⏳ Starting Cloudflare Tunnel...");
            }
            catch (Exception ex)
            {
                Log("Tunnel launch failed: " + ex.Message);
                _cloudflareProcess = null;
                OnTunnelStatusChanged?.Invoke(false, ex.Message);
            }
        }

        public void StopTunnel()
        {
            try
            {
                if (_cloudflareProcess != null && !_cloudflareProcess.HasExited)
                {
                    // Kill(true) also ends cloudflared's child processes.
                    _cloudflareProcess.Kill(true);
                }
            }
            catch { }
            finally
            {
                // Cleared in finally so the state resets even if Kill threw; the stopped status is
                // raised on every call, including the one StartTunnel makes first.
                _cloudflareProcess?.Dispose();
                _cloudflareProcess = null;
                PublicTunnelUrl = string.Empty;
                OnTunnelStatusChanged?.Invoke(false, "Tunnel Stopped");
                Log("Cloudflare Tunnel stopped.");
            }
        }

        public void KillOrphanCloudflaredProcesses()
        {
            try
            {
                // A failure to kill one process is ignored and the others are still tried.
                var procs = Process.GetProcessesByName("cloudflared");
                foreach (var p in procs)
                {
                    try { p.Kill(true); } catch { }
                }
            }
            catch { }
        }

        public string? FindCloudflaredExe()
        {
            // Candidates are checked in order and the first existing file wins: the tools folder
            // beside the app, two fixed absolute paths, then the app folder itself.
            string[] paths = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "tools", "cloudflared.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "cloudflared.exe"),
                @"d:\VELVENEX PROJECTS\Rooms Booking\tools\cloudflared.exe",
                @"d:\VELVENEX PROJECTS\Rooms Booking\Rooms\Rooms\tools\cloudflared.exe",
                Path.Combine(AppContext.BaseDirectory, "cloudflared.exe")
            };

            foreach (var p in paths)
            {
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // =========================================================
        // SIMULATOR HELPERS (FOR LOCAL TESTING WITHOUT META SERVER)
        // =========================================================

        public async Task SimulateIncomingMessageAsync(string phone, string senderName, string messageText)
        {
            // Follows the same path as a real webhook message, so with auto-reply on and
            // credentials set it sends a real reply through the Cloud API.
            await HandleIncomingCustomerMessageAsync(phone, senderName, messageText);
        }

        // =========================================================
        // CHAT HISTORY, CUSTOMER LOOKUP & REPLY HELPERS
        // =========================================================

        public WhatsappChatMessage RecordChatMessage(string phone, string customerName, string message, bool isOutgoing, string status)
        {
            // Load, append and save all happen under one lock, so two messages recorded at the
            // same time cannot lose each other's entry.
            lock (_fileLock)
            {
                var history = LoadChatHistory();
                // The Id is the loaded list's count plus one, so ids follow the order of the file.
                var chat = new WhatsappChatMessage
                {
                    Id = history.Count + 1,
                    CustomerPhone = phone,
                    CustomerName = customerName,
                    MessageText = message,
                    IsOutgoing = isOutgoing,
                    Timestamp = DateTime.Now,
                    Status = status
                };
                history.Add(chat);
                SaveChatHistory(history);
                return chat;
            }
        }

        public List<WhatsappChatMessage> LoadChatHistory()
        {
            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(ChatHistoryFile))
                    {
                        string json = File.ReadAllText(ChatHistoryFile);
                        // A file holding JSON null yields an empty list, and a missing file also
                        // returns an empty list below.
                        return JsonSerializer.Deserialize<List<WhatsappChatMessage>>(json) ?? new List<WhatsappChatMessage>();
                    }
                }
                catch (Exception ex)
                {
                    // Thrown, so no caller saves over a history file it could not read
                    Log("Chat history read failed: " + ex.Message);
                    throw;
                }
                return new List<WhatsappChatMessage>();
            }
        }

        public void SaveChatHistory(List<WhatsappChatMessage> history)
        {
            lock (_fileLock)
            {
                try
                {
                    // Creates the folder on the first save; the file is replaced whole each time.
                    Directory.CreateDirectory(Path.GetDirectoryName(ChatHistoryFile)!);
                    string json = JsonSerializer.Serialize(history, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(ChatHistoryFile, json);
                }
                catch (Exception ex)
                {
                    Log("Chat history save failed: " + ex.Message);
                    throw;
                }
            }
        }

        private bool HasRecentBotReply(string cleanPhone, TimeSpan window)
        {
            var history = LoadChatHistory();
            // Uses local time, matching the local timestamps that RecordChatMessage stores.
            var cutoff = DateTime.Now - window;
            // Only successful auto-replies count; outgoing entries with any other status do not.
            return history.Any(m => m.CustomerPhone == cleanPhone && m.IsOutgoing && m.Status == "Bot Replied" && m.Timestamp >= cutoff);
        }

        public string LookupCustomerName(string cleanPhone, string fallback = "Customer")
        {
            try
            {
                // First try chat history
                var history = LoadChatHistory();
                // The newest history entry for this phone with a real name wins, so a name seen
                // once is reused even when later payloads leave it out.
                var lastChat = history.LastOrDefault(m => m.CustomerPhone == cleanPhone && !string.IsNullOrWhiteSpace(m.CustomerName) && m.CustomerName != "Customer");
                if (lastChat != null) return lastChat.CustomerName;

                // Then try guests table in database
                using (var db = new AppDbContext())
                {
                    // Example: 919876543210 gives last10 9876543210, which matches a guest Mobile
                    // of +91 9876543210 or of 9876543210 through EndsWith.
                    string digitsOnly = new string(cleanPhone.Where(char.IsDigit).ToArray());
                    string last10 = digitsOnly.Length >= 10 ? digitsOnly.Substring(digitsOnly.Length - 10) : digitsOnly;
                    
                    // The first guest whose mobile ends with those digits is taken; when several
                    // match, the choice depends on the order the database returns.
                    var guest = db.Guests
                        .AsNoTracking()
                        .FirstOrDefault(g => !string.IsNullOrEmpty(g.Mobile) && g.Mobile.EndsWith(last10));
                    
                    if (guest != null && !string.IsNullOrWhiteSpace(guest.Name))
                    {
                        return guest.Name;
                    }
                }
            }
            catch { }
            // Any database or history error is swallowed, and the sender's profile name, or
            // Customer if that is blank, is returned.
            return string.IsNullOrWhiteSpace(fallback) ? "Customer" : fallback;
        }

        public static string NormalizePhoneNumber(string phone, string defaultCountryCode = "+91")
        {
            if (string.IsNullOrWhiteSpace(phone)) return "";

            string digits = new string(phone.Trim().Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits)) return "";

            // Example: 0044 7911 123456 becomes 447911123456 once the international 00 prefix is
            // dropped.
            if (digits.StartsWith("00") && digits.Length > 4)
            {
                digits = digits.Substring(2);
            }
            else if (digits.StartsWith("0") && digits.Length == 11)
            {
                // Example: 09876543210, a leading 0 plus ten digits, becomes 9876543210 and then
                // gains the country code.
                digits = digits.Substring(1);
            }

            // Only the digits of the default code are kept, with 91 used when none remain.
            string ccDigits = new string((defaultCountryCode ?? "+91").Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(ccDigits)) ccDigits = "91";

            // Exactly ten digits are taken as a national number, so 98765 43210 with +91 becomes
            // 919876543210; any other length is returned as bare digits.
            if (digits.Length == 10)
            {
                return ccDigits + digits;
            }

            return digits;
        }

        // =========================================================
        // THREAD SAFE UTILS
        // =========================================================

        private void DispatchEvent(Action action)
        {
            // Exceptions thrown by handlers are swallowed, so a failing subscriber never breaks
            // message processing.
            try
            {
                // With a WPF application present, the handlers run synchronously on its UI thread
                // and this call waits for them; otherwise they run on the calling thread.
                if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(action);
                }
                else
                {
                    action();
                }
            }
            catch { }
        }

        private void Log(string msg)
        {
            DispatchEvent(() => OnLog?.Invoke(msg));
        }
    }
}
