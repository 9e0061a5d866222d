/*
 * Checks that chat messages sent through the shared WhatsappWebhookService instance are stored and
 * read back in order. It also checks that when the history file no longer parses, recording a
 * message throws and the file keeps its exact contents.
 */
using Rooms.Services;

namespace Rooms.Tests;

public class WhatsappTests : TestDb
{
    private static readonly string HistoryFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoomsBookingManager", "whatsapp_chats.json");

    [Fact]
    public void ChatMessagesAreRecordedAndAnUnreadableHistoryIsNotSavedOver()
    {
        // The history file outlives each test, so it is removed first to start from an empty
        // history.
        if (File.Exists(HistoryFile)) File.Delete(HistoryFile);
        var service = WhatsappWebhookService.Instance;
        service.RecordChatMessage("919812345678", "Asha", "Is a room free tonight?", false, "Received");
        service.RecordChatMessage("919812345678", "Asha", "Yes, from 2 pm.", true, "Sent");
        Assert.Equal(new[] { "Is a room free tonight?", "Yes, from 2 pm." }, service.LoadChatHistory().Select(m => m.MessageText));

        File.WriteAllText(HistoryFile, "[{\"Id\":1,");
        Assert.ThrowsAny<Exception>(() => service.RecordChatMessage("919812345678", "Asha", "Hello again", false, "Received"));
        Assert.Equal("[{\"Id\":1,", File.ReadAllText(HistoryFile));
    }
}
