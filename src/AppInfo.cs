/*
 * Holds the fixed text the app shows about itself, its price and its licence service, and works
 * out two values at run time: whether licensing is set up, and the version number read from the
 * running assembly.
 */
namespace MailboxRescue.Core;

public static class AppInfo
{
    public const string Name = "Mailbox Rescue";
    public const string Tagline = "Open, search and export PST, OST and MSG files without Outlook";
    public const string PrivacyLine = "Works offline. Your mailbox never leaves this PC.";

    public const string Price = "$9.99";
    public const string PriceTerms = "one payment, no subscription, up to 3 PCs";

    public const string Company = "Renroro (Pty) Ltd";
    public const string CompanyShort = "Renroro";
    public const string CompanyUrl = "https://renroro.com/";
    public const string SupportEmail = "info@renroro.com";
    public const string WebsiteUrl = "https://products.renroro.com/mailbox-rescue/";
    public const string CheckoutUrl = "https://products.renroro.com/mailbox-rescue/buy/";

    // --- Dodo Payments licence keys ---------------------------------------
    // While the product id contains REPLACE_ME, licensing is not configured.
    public const string LicenseProductId = "pdt_REPLACE_ME";

    public const string LicenseApiBase = "https://live.dodopayments.com";

    /// <summary>
    /// True once the product id no longer holds the placeholder marker. Code that checks licences
    /// can test this before calling the licence service.
    /// </summary>
    public static bool LicensingConfigured => !LicenseProductId.Contains("REPLACE_ME");

    public static string Version =>
        (System.Reflection.Assembly.GetEntryAssembly()
            ?? typeof(AppInfo).Assembly).GetName().Version?.ToString(3) ?? "1.0.0";

    public static string NameAndVersion => $"{Name} {Version}";
}
