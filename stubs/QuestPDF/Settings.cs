// Stand-in for QuestPDF (not served by any registry here): the settings, licence kind, page sizes
// and colours that ReportService names.
namespace QuestPDF
{
    public static class Settings
    {
        public static QuestPDF.Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community
    }
}

namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
    }
}
