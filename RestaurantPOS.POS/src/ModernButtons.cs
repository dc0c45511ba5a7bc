/*
 * Themes buttons after they are built. Apply walks the logical tree recursively from any root and
 * passes each Button that has no locally set Style to Style. Style lowercases the button's string
 * content and takes the first entry in Rules that has a keyword occurring in that text, using the
 * entry's style resource key and glyph; with no match, the button gets ModernButton and no icon.
 * The glyph is set through ModernIcon.SetGlyph, which also turns on HasGlyph.
 */
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Walks any tree and restyles/icons buttons by label convention so existing buttons (and
/// everything built in code) pick up the modern theme without per-button XAML edits. Buttons
/// that already set their own style are left untouched.
/// </summary>
public static class ModernButtons
{
    /// <summary>
    /// Order matters because matching is by substring and the first hit wins: "Close file"
    /// lowercases to text containing "file", so it takes the import rule's Folder icon before the
    /// close rule is tried.
    /// </summary>
    private static readonly (string[] Words, string Style, string Icon)[] Rules =
    {
        (new[] { "whatsapp", "واتساب" }, "ModernSuccessButton", "\uE8BD"),
        (new[] { "email", "e-mail", "mail", "إيميل", "بريد" }, "ModernButton", ModernIcon.Mail),
        (new[] { "website", "webseite", "الموقع" }, "ModernButton", ModernIcon.Globe),
        (new[] { "copy", "kopier", "نسخ الرمز", "نسخ المعلومات" }, "ModernButton", ModernIcon.Copy),
        (new[] { "diagnos", "تشخيص" }, "ModernButton", "\uE9D9"),
        (new[] { "back up", "backup", "sicher", "احتياطي" }, "ModernPrimaryButton", ModernIcon.Download),
        (new[] { "import", "file", "datei", "ملف", "استيراد" }, "ModernButton", ModernIcon.Folder),
        (new[] { "fetch", "abrufen", "جلب" }, "ModernButton", ModernIcon.Download),
        (new[] { "activate", "aktivier", "تفعيل" }, "ModernPrimaryButton", ModernIcon.Accept),
        (new[] { "subscription", "abonnement", "الاشتراك" }, "ModernButton", "\uE72E"),
        (new[] { "print", "druck", "طباعة" }, "ModernButton", ModernIcon.Print),
        (new[] { "close", "schlie", "إغلاق", "cancel", "abbrech", "إلغاء" }, "ModernButton", ModernIcon.Cancel),
    };

    public static void Apply(DependencyObject root)
    {
        if (root is Button button && button.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
        {
            Style(button);
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            Apply(child);
        }
    }

    private static void Style(Button button)
    {
        // Content that is not a string, such as a panel, gives empty text, which contains no
        // keyword and so keeps the default style and no icon.
        string text = (button.Content as string ?? string.Empty).ToLowerInvariant();
        string styleKey = "ModernButton";
        string icon = string.Empty;

        foreach (var rule in Rules)
        {
            if (rule.Words.Any(word => text.Contains(word)))
            {
                styleKey = rule.Style;
                icon = rule.Icon;
                break;
            }
        }

        if (System.Windows.Application.Current?.TryFindResource(styleKey) is Style style)
        {
            button.Style = style;
        }

        if (icon.Length > 0)
        {
            ModernIcon.SetGlyph(button, icon);
        }
    }
}
