using System.Globalization;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>La devise de l'exploitation.</summary>
public static class CurrencyInfo
{
    public const string Euro = "EUR";
    public const string IraqiDinar = "IQD";
    public const string SyrianPoundOld = "SYP";
    public const string SyrianPoundNew = "SYN";

    /// <summary>Code actif (EUR par défaut).</summary>
    public static string ActiveCode { get; private set; } = Euro;

    /// <summary>La TVA s'applique partout sauf IQ/SY.</summary>
    public static bool VatEnabled { get; private set; } = true;

    /// <summary>
    /// Active la devise : arrondis, TVA.
    /// </summary>
    public static void Activate(string currencyCode, string? countryCode = null)
    {
        // Codes are trimmed and upper-cased, so " iqd " activates IQD. A null or blank code falls
        // back to EUR.
        ActiveCode = Normalize(currencyCode) ?? Euro;
        // Sets process-wide rounding for all money after this call. ActiveCode is assigned first,
        // and the display and input formats read it.
        MoneyRounding.Decimals = Decimals(ActiveCode);
        // VAT depends on the country, not the currency. A null country keeps VAT on.
        VatEnabled = VatApplies(countryCode);
    }

    /// <summary>Décimales d'une devise : 0 pour le dinar et l'ancienne livre syrienne, 2 sinon.</summary>
    public static int Decimals(string? currencyCode) =>
        Normalize(currencyCode) is IraqiDinar or SyrianPoundOld ? 0 : 2;

    /// <summary>
    /// Format d'affichage des grandeurs monétaires, qui suit l'arrondi : sans
    /// décimales pour les devises entières, avec pour les autres.
    /// </summary>
    public static string DisplayFormat => Decimals(ActiveCode) == 0 ? "#,##0" : "F2";

    /// <summary>
    /// Format d'un montant saisi dans la devise active : deux décimales pour
    /// les devises à centimes, aucune pour les devises entières.
    /// </summary>
    public static string InputFormat => Decimals(ActiveCode) == 0 ? "0" : "0.00";

    /// <summary>
    /// Marqueur LTR : les chiffres, dates et montants d'un texte arabe restent
    /// lus de gauche à droite au lieu de se réordonner au sein du texte.
    /// </summary>
    public static string Ltr(string text) =>
        text.Length > 0 && text[0] == '\u200E' ? text : '\u200E' + text + '\u200E';

    /// <summary>Montant arrondi à la devise active pour l'affichage.</summary>
    public static string Text(decimal amount) =>
        amount.ToString(DisplayFormat, CultureInfo.CurrentCulture);

    /// <summary>Montant arrondi à la devise voulue pour l'affichage.</summary>
    public static string Text(decimal amount, string? currencyCode) =>
        amount.ToString(Decimals(currencyCode) == 0 ? "#,##0" : "F2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Facteur d'une conversion syrienne, ici exact sans perte : la syn vaut
    /// cent syp. Null pour tout autre couple.
    /// </summary>
    public static decimal? SyrianConversionFactor(string? from, string? to) =>
        (Normalize(from), Normalize(to)) switch
        {
            (SyrianPoundOld, SyrianPoundNew) => 0.01m,
            (SyrianPoundNew, SyrianPoundOld) => 100m,
            _ => null,
        };

    /// <summary>La TVA s'applique sauf en Irak (IQ) et en Syrie (SY).</summary>
    public static bool VatApplies(string? countryCode)
    {
        // Trimmed and upper-cased, so " sy" disables VAT.
        var country = countryCode?.Trim().ToUpperInvariant();
        return country is not "IQ" and not "SY";
    }

    private static string? Normalize(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();
}
