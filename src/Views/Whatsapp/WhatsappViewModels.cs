using System;
using System.ComponentModel;

namespace Rooms.Views.Whatsapp
{
    /// <summary>
    /// A row of the audience grid; ticking it raises PropertyChanged so the page recounts.
    /// </summary>
    public class WhatsappRecipientViewModel : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public int GuestId { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string RoomNumber { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string CheckInDate { get; set; } = string.Empty;
        public string CheckOutDate { get; set; } = string.Empty;
        public decimal PendingBalance { get; set; }
    }

    /// <summary>
    /// A row of the dispatch log.
    /// </summary>
    public class WhatsappLogItem
    {
        public string Timestamp { get; set; } = string.Empty;
        public string RecipientName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Excerpt { get; set; } = string.Empty;
    }

    /// <summary>
    /// A conversation in the live-chat inbox, with its latest message.
    /// </summary>
    public class WhatsappConversationViewModel
    {
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string LastMessageExcerpt { get; set; } = string.Empty;
        public DateTime LastTimestamp { get; set; }
        public bool IsOutgoing { get; set; }
    }
}
