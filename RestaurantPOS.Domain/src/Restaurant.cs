/*
 * A restaurant's settings: identity and tax numbers, country and currency codes, receipt layout,
 * delivery calculation mode, mail server, menu and receipt display flags, loyalty rate and
 * take-away preparation time.
 */
namespace RestaurantPOS.Domain;

public class Restaurant
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string CountryCode { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
    public string? TaxNumber { get; set; }
    public string? VatId { get; set; }
    public string? LogoPath { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public ReceiptPaperSize ReceiptPaperSize { get; set; }
    /// <summary>
    /// This is the restaurant-wide mode; each DeliveryOrder also carries its own
    /// DeliveryCalculationMode.
    /// </summary>
    public DeliveryCalculationMode DeliveryCalculationMode { get; set; }
    /// <summary>
    /// The mail server's host, port, SSL flag and user name; this class holds no password field.
    /// </summary>
    public string? SmtpHost { get; set; }
    public int? SmtpPort { get; set; }
    public bool SmtpUseSsl { get; set; }
    public string? SmtpUsername { get; set; }
    public string? EmailFromAddress { get; set; }
    public bool MenuShowImages { get; set; }
    public bool MenuShowLabels { get; set; }
    public bool ReceiptShowAllergens { get; set; }
    public bool ReceiptShowAdditives { get; set; }
    public decimal LoyaltyAmountPerPoint { get; set; }
    /// <summary>Minutes from ordering until take-away food is ready.</summary>
    public int PrepMinutes { get; set; } = 15;
}
