using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Rooms.Helpers
{
    /// <summary>
    /// Everything the program keeps between runs. SettingsManager writes it to the local file and,
    /// except for the connection, to ARC_SystemSettings.
    /// </summary>
    public class AppSettings
    {
        // Local to this machine only
        public string DbConnectionString { get; set; } = string.Empty;
        public bool IsDbConfigured { get; set; }

        // Branding & company
        public string SoftwareName { get; set; } = "Rooms Booking Manager";
        public string? LogoPath { get; set; }
        public string CompanyName { get; set; } = "My Hotel";
        public string? CompanyAddress { get; set; }
        public string? CompanyContact { get; set; }
        public string? CompanyEmail { get; set; }
        public string? CompanyGstin { get; set; }
        public string? InvoiceTerms { get; set; }
        public string? InvoiceFooter { get; set; }

        // Tax
        public decimal DefaultTaxRate { get; set; }
        public string? DefaultTaxMode { get; set; } = "Exclusive"; // Exclusive, Inclusive, None
        public string? TaxSystemType { get; set; } = "GST"; // GST, VAT

        [JsonIgnore]
        public string TaxIdLabel => string.Equals(TaxSystemType, "VAT", StringComparison.OrdinalIgnoreCase) ? "TRN / VAT No" : "GSTIN";

        // POS printing
        public string? PosPrinterName { get; set; } // Empty = default printer
        public string? PosThermalPaperSize { get; set; } = "80mm"; // 80mm, 58mm
        public bool AutoPrintPosInvoice { get; set; }

        // Backup & dashboard
        public string? DefaultBackupPath { get; set; }
        public bool PromptBackupOnClose { get; set; } = true;
        public string? DefaultDashboardMode { get; set; } = "Overview";
        public DashboardWidgetSettings? DashboardWidgets { get; set; }

        public List<RoleConfig> Roles { get; set; } = new()
        {
            new RoleConfig { RoleName = "Admin" },
            new RoleConfig { RoleName = "Receptionist" }
        };

        public List<string> CafeCategories { get; set; } = new() { "Beverages", "Snacks", "Desserts" };

        // WhatsApp gateway
        public string? WhatsappApiProvider { get; set; } = "DirectWeb"; // DirectWeb, UltraMsg, MetaCloudAPI, Twilio
        public string? WhatsappApiKey { get; set; }
        public string? WhatsappInstanceId { get; set; }
        public string? WhatsappDefaultCountryCode { get; set; } = "+91";
        public string? WhatsappMetaTemplateName { get; set; }
        public string? WhatsappMetaLanguageCode { get; set; }
        public bool WhatsappUseMetaTemplate { get; set; }
        public List<WhatsappTemplateItem>? WhatsappTemplates { get; set; }
        public bool WhatsappAutoReplyEnabled { get; set; }
        public string? WhatsappAutoReplyGreeting { get; set; }
        public List<WhatsappAutoReplyRule>? WhatsappAutoReplyRules { get; set; }
        public bool WhatsappWebhookAutoStart { get; set; }
        public int WhatsappWebhookPort { get; set; } = 5055;
        public string? WhatsappWebhookVerifyToken { get; set; }
        public string? WhatsappWebhookAppSecret { get; set; } // Meta app secret; when set, unsigned webhook posts are refused
    }

    public class DashboardWidgetSettings
    {
        public bool ShowFinancialOverview { get; set; } = true;
        public bool ShowCashBankBalance { get; set; } = true;
        public bool ShowHotelBookings { get; set; } = true;
        public bool ShowCafeSales { get; set; } = true;
        public bool ShowPartyHall { get; set; } = true;
        public bool ShowCollectionChart { get; set; } = true;
        public bool ShowRevenueSplit { get; set; } = true;
        public bool ShowActiveBookingsGrid { get; set; } = true;
        public bool ShowRecentTransactionsGrid { get; set; } = true;
    }

    public class RoleConfig
    {
        public string RoleName { get; set; } = string.Empty;
        public RoleVisibility Visibility { get; set; } = new();
    }

    /// <summary>
    /// A role with no saved choices sees every module.
    /// </summary>
    public class RoleVisibility
    {
        public bool ShowRoomsModule { get; set; } = true;
        public bool ShowBookingsModule { get; set; } = true;
        public bool ShowCheckInOutModule { get; set; } = true;
        public bool ShowPartyHallModule { get; set; } = true;
        public bool ShowHallAvailabilityModule { get; set; } = true;
        public bool ShowGuestHistoryModule { get; set; } = true;
        public bool ShowInvoicesModule { get; set; } = true;
        public bool ShowPaymentsModule { get; set; } = true;
        public bool ShowCafePOSModule { get; set; } = true;
        public bool ShowCafeProductsModule { get; set; } = true;
        public bool ShowAccountGroupsModule { get; set; } = true;
        public bool ShowAccountsMasterModule { get; set; } = true;
        public bool ShowJournalVoucherModule { get; set; } = true;
        public bool ShowLedgerModule { get; set; } = true;
        public bool ShowReportsModule { get; set; } = true;
        public bool ShowUsersModule { get; set; } = true;
        public bool ShowWhatsappModule { get; set; } = true;
        public bool ShowDashRoomStats { get; set; } = true;
        public bool ShowDashRevenueStats { get; set; } = true;
        public bool ShowDashActiveBookings { get; set; } = true;
        public bool ShowDashAnalytics { get; set; } = true;
    }

    public class WhatsappTemplateItem
    {
        public string Title { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public string? ImageUrl { get; set; }
    }

    public class WhatsappAutoReplyRule
    {
        public string Keyword { get; set; } = string.Empty;
        public string ResponseMessage { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
    }
}
