/*
 * Holds the column-name lists for nineteen export tables, one static field per table. Every list
 * begins with Z_KASSE_ID, Z_ERSTELLUNG and Z_NR, the key columns all tables share. Receipt-level
 * tables add BON_ID next, and line-level tables add POS_ZEILE after that. Some fields are typed
 * string[] and others IReadOnlyList<string>.
 */
namespace RestaurantPOS.Infrastructure;

internal static class DsfinvkSchema
{
    public static readonly string[] CashPointClosing =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","Z_BUCHUNGSTAG","TAXONOMIE_VERSION","Z_START_ID","Z_ENDE_ID","NAME","STRASSE","PLZ","ORT","LAND","STNR","USTID","Z_SE_ZAHLUNGEN","Z_SE_BARZAHLUNGEN"
    ];

    public static readonly string[] CashRegister =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","KASSE_BRAND","KASSE_MODELL","KASSE_SERIENNR","KASSE_SW_BRAND","KASSE_SW_VERSION","KASSE_BASISWAEH_CODE","KEINE_UST_ZUORDNUNG"
    ];

    /// <summary>
    /// Receipt-level table keyed by BON_ID after the shared keys. Its TERMINAL_ID column also
    /// appears in Slaves, which lists terminals per closing.
    /// </summary>
    public static readonly string[] Transactions =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","BON_NR","BON_TYP","BON_NAME","TERMINAL_ID","BON_STORNO","BON_START","BON_ENDE","BEDIENER_ID","BEDIENER_NAME","UMS_BRUTTO","KUNDE_NAME","KUNDE_ID","KUNDE_TYP","KUNDE_STRASSE","KUNDE_PLZ","KUNDE_ORT","KUNDE_LAND","KUNDE_USTID","BON_NOTIZ"
    ];

    public static readonly string[] DataPayment =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","ZAHLART_TYP","ZAHLART_NAME","ZAHLWAEH_CODE","ZAHLWAEH_BETRAG","BASISWAEH_BETRAG"
    ];

    /// <summary>
    /// Line-level table. ItemAmounts, LinesVat, SubItems and References reuse the same BON_ID plus
    /// POS_ZEILE pair to attach their rows to one line here.
    /// </summary>
    public static readonly string[] Lines =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","POS_ZEILE","GUTSCHEIN_NR","ARTIKELTEXT","POS_TERMINAL_ID","GV_TYP","GV_NAME","INHAUS","P_STORNO","AGENTUR_ID","ART_NR","GTIN","WARENGR_ID","WARENGR","MENGE","FAKTOR","EINHEIT","STK_BR"
    ];

    public static readonly string[] ItemAmounts =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","POS_ZEILE","TYP","UST_SCHLUESSEL","PF_BRUTTO","PF_NETTO","PF_UST"
    ];

    /// <summary>
    /// Per-receipt rows split by UST_SCHLUESSEL. That key also appears in ItemAmounts, LinesVat,
    /// BusinessCases and Vat, and Vat is where each key is paired with UST_SATZ and UST_BESCHR.
    /// </summary>
    public static readonly string[] TransactionsVat =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","UST_SCHLUESSEL","BON_BRUTTO","BON_NETTO","BON_UST"
    ];

    public static readonly string[] LinesVat =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","POS_ZEILE","UST_SCHLUESSEL","POS_BRUTTO","POS_NETTO","POS_UST"
    ];

    public static readonly string[] TransactionsTse =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","TSE_ID","TSE_TANR","TSE_TA_START","TSE_TA_ENDE","TSE_TA_VORGANGSART","TSE_TA_SIGZ","TSE_TA_SIG","TSE_TA_FEHLER","TSE_VORGANGSDATEN"
    ];

    /// <summary>
    /// Has no BON_ID, so its rows belong to a whole Z_NR rather than to one receipt; DataPayment
    /// holds the per-receipt ZAHLART_TYP rows.
    /// </summary>
    public static readonly string[] Payment =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","ZAHLART_TYP","ZAHLART_NAME","Z_ZAHLART_BETRAG"
    ];

    /// <summary>
    /// AGENTUR_ID here matches the same column in Lines and Pa.
    /// </summary>
    public static readonly IReadOnlyList<string> BusinessCases =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","GV_TYP","GV_NAME","AGENTUR_ID","UST_SCHLUESSEL","Z_UMS_BRUTTO","Z_UMS_NETTO","Z_UST"
    ];

    public static readonly IReadOnlyList<string> Vat =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","UST_SCHLUESSEL","UST_SATZ","UST_BESCHR"
    ];

    public static readonly IReadOnlyList<string> CashPerCurrency =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","ZAHLART_WAEH","ZAHLART_BETRAG_WAEH"
    ];

    public static readonly string[] Slaves =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","TERMINAL_ID","TERMINAL_BRAND","TERMINAL_MODELL","TERMINAL_SERIENNR","TERMINAL_SW_BRAND","TERMINAL_SW_VERSION"
    ];

    public static readonly string[] Pa =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","AGENTUR_ID","AGENTUR_NAME","AGENTUR_STRASSE","AGENTUR_PLZ","AGENTUR_ORT","AGENTUR_LAND","AGENTUR_STNR","AGENTUR_USTID"
    ];

    /// <summary>
    /// Every column past POS_ZEILE has a ZI_ prefix, including a separate ZI_UST_SCHLUESSEL.
    /// </summary>
    public static readonly string[] SubItems =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","POS_ZEILE","ZI_ART_NR","ZI_GTIN","ZI_NAME","ZI_WARENGR_ID","ZI_WARENGR","ZI_MENGE","ZI_FAKTOR","ZI_EINHEIT","ZI_UST_SCHLUESSEL","ZI_BASISPREIS_BRUTTO","ZI_BASISPREIS_NETTO","ZI_BASISPREIS_UST"
    ];

    public static readonly string[] AllocationGroups =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","ABRECHNUNGSKREIS"
    ];

    /// <summary>
    /// REF_Z_KASSE_ID, REF_Z_NR and REF_BON_ID mirror the shared keys plus BON_ID of the receipt
    /// being referred to.
    /// </summary>
    public static readonly string[] References =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","BON_ID","POS_ZEILE","REF_TYP","REF_NAME","REF_DATUM","REF_Z_KASSE_ID","REF_Z_NR","REF_BON_ID"
    ];

    public static readonly IReadOnlyList<string> Location =
    [
        "Z_KASSE_ID","Z_ERSTELLUNG","Z_NR","LOC_NAME","LOC_STRASSE","LOC_PLZ","LOC_ORT","LOC_LAND","LOC_USTID"
    ];
}
