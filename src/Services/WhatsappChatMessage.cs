namespace Rooms.Services
{
    /// <summary>
    /// One line of a chat, kept in whatsapp_chats.json by both the webhook service and the page.
    /// </summary>
    public class WhatsappChatMessage
    {
        public int Id { get; set; }
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string MessageText { get; set; } = string.Empty;
        public bool IsOutgoing { get; set; }
        public DateTime Timestamp { get; set; }
        public string Status { get; set; } = string.Empty; // Received, Sent, Bot Replied, Web Opened, Failed, New
    }

    public class WhatsappIncomingMessageEventArgs
    {
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string MessageText { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public WhatsappChatMessage? ChatMessage { get; set; }
    }

    public class WhatsappBotReplyEventArgs
    {
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string IncomingQuery { get; set; } = string.Empty;
        public string ReplyText { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string MatchedKeyword { get; set; } = string.Empty;
        public WhatsappChatMessage? ChatMessage { get; set; }
    }
}
