/*
 * Turns the choices on the left (categories, price kinds, change mode, value, rounding step) into
 * a PriceChangeRequest and asks IPriceChangeService for a preview of the affected rows. Saving is
 * allowed only for the exact request that was previewed. The field _previewed links the two steps:
 * PreviewAsync sets it when rows come back, ApplyAsync sends it, and Invalidate clears it and
 * disables the apply button whenever any input changes. Hints, validation errors, the preview
 * summary and the result message all share the one _summary text block, coloured by ShowHint,
 * ShowError or ShowRows. Changed tells the caller after closing whether anything was saved.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

// Allows bulk changes of menu prices: choose categories, which price and how it
// changes (percent, amount or fixed price), preview the rows, then save.

/// <summary>
/// Change prices in many products at once.
/// </summary>
public sealed class PriceChangeWindow : Window
{
    private readonly IPriceChangeService _service;
    private readonly Guid _restaurantId;
    /// <summary>
    /// Each selectable category paired with its checkbox, in display order. BuildRequest reads the
    /// ticked entries, and the All and None buttons walk the whole list.
    /// </summary>
    private readonly List<(ProductCategory Category, CheckBox Box)> _categoryBoxes = new();
    private readonly CheckBox _restaurant = new() { FontSize = 15, Margin = new Thickness(0, 0, 18, 0) };
    private readonly CheckBox _takeAway = new() { FontSize = 15, Margin = new Thickness(0, 0, 18, 0) };
    private readonly CheckBox _delivery = new() { FontSize = 15 };
    private readonly RadioButton _percent = new() { FontSize = 15, Margin = new Thickness(0, 0, 18, 0), GroupName = "mode", IsChecked = true };
    private readonly RadioButton _amount = new() { FontSize = 15, Margin = new Thickness(0, 0, 18, 0), GroupName = "mode" };
    private readonly RadioButton _setTo = new() { FontSize = 15, GroupName = "mode" };
    private readonly TextBox _value = new() { Height = 42, Width = 150, FontSize = 18, FlowDirection = FlowDirection.LeftToRight, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _unit = new() { FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
    private readonly ComboBox _rounding = new() { Height = 40, MinWidth = 180, FontSize = 15 };
    private readonly StackPanel _rows = new();
    private readonly TextBlock _summary = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly Button _apply;
    /// <summary>
    /// Request behind the last non-empty preview, and the only request ApplyAsync will send. Null
    /// means there is nothing to apply, either because no preview was shown yet, an input changed
    /// since, the preview was empty, or the last save succeeded.
    /// </summary>
    private PriceChangeRequest? _previewed;

    /// <summary>
    /// True once new prices were saved.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Creates the dialog for one restaurant.
    /// </summary>
    public PriceChangeWindow(IPriceChangeService service, Guid restaurantId, IReadOnlyList<ProductCategory> categories)
    {
        _service = service;
        _restaurantId = restaurantId;
        Title = CustomerCardText.T("Change prices", "Preise ändern", "تغيير الأسعار");
        Width = 1120;
        Height = 820;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = CustomerCardText.Brush("#EDE5D8");
        CustomerCardText.Directions(this);
        // When the resource lookup finds no such style, the control keeps the default WPF look.
        // The buttons below use the same pattern.
        if (TryFindResource("ModernTextBox") is Style field)
        {
            _value.Style = field;
        }

        _restaurant.Content = CustomerCardText.T("In-house", "Im Haus", "داخل المطعم");
        _takeAway.Content = CustomerCardText.T("Pick-up", "Abholung", "سفري");
        _delivery.Content = CustomerCardText.T("Delivery", "Lieferung", "توصيل");
        // Set before the Checked and Unchecked handlers are attached further down, so these
        // defaults raise no Invalidate calls.
        _restaurant.IsChecked = _takeAway.IsChecked = _delivery.IsChecked = true;
        _percent.Content = CustomerCardText.T("Percent", "Prozent", "نسبة مئوية");
        _amount.Content = CustomerCardText.T("Amount", "Betrag", "مبلغ");
        _setTo.Content = CustomerCardText.T("Fixed price", "Fester Preis", "سعر ثابت");
        // Gives the fixed controls stable automation IDs so UI automation tools can find them
        // regardless of the display language.
        foreach (var (item, name) in new[]
        {
            ((FrameworkElement)_restaurant, "TargetRestaurant"), ((FrameworkElement)_takeAway, "TargetTakeAway"), ((FrameworkElement)_delivery, "TargetDelivery"),
            ((FrameworkElement)_percent, "ModePercent"), ((FrameworkElement)_amount, "ModeAmount"), ((FrameworkElement)_setTo, "ModeSetTo"),
            ((FrameworkElement)_value, "ChangeValue"), ((FrameworkElement)_rounding, "Rounding"),
        })
        {
            AutomationProperties.SetAutomationId(item, name);
        }

        foreach (var radio in new[] { _percent, _amount, _setTo })
        {
            // Only Checked is handled, because picking one radio in the shared "mode" group checks
            // it and unchecks the others, so each switch raises exactly one Checked event. The
            // unit label then flips between % and the currency code.
            radio.Checked += (_, _) => { UpdateUnit(); Invalidate(); };
        }

        foreach (var box in new[] { _restaurant, _takeAway, _delivery })
        {
            box.Checked += (_, _) => Invalidate();
            box.Unchecked += (_, _) => Invalidate();
        }

        // Every keystroke in the value field drops a preview that is currently shown.
        _value.TextChanged += (_, _) => Invalidate();

        // Filled before SelectionChanged is wired, so selecting the initial item fires no handler.
        FillRounding();
        _rounding.SelectionChanged += (_, _) => Invalidate();

        var root = new Grid { Margin = new Thickness(22) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        var form = new StackPanel();
        form.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = CustomerCardText.Brush("#2A241F"),
        });
        form.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T(
                "Change many prices at once. Check the preview, then apply. Orders already taken keep their prices.",
                "Viele Preise auf einmal ändern. Vorschau prüfen, dann übernehmen. " +
                "Bereits erfasste Bestellungen behalten ihre Preise.",
                "غيّر أسعاراً كثيرة دفعة واحدة. راجع المعاينة ثم طبّق. " +
                "الطلبات المسجّلة سابقاً تحتفظ بأسعارها."),
            FontSize = 13.5,
            Foreground = CustomerCardText.Brush("#6E645A"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 14)
        });

        form.Children.Add(Label(CustomerCardText.T("1. Categories", "1. Kategorien", "1. التصنيفات")));
        var categoryWrap = new WrapPanel();
        var all = new Button
        {
            Content = CustomerCardText.T("All", "Alle", "الكل"),
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(12, 4, 12, 4),
        };
        var none = new Button
        {
            Content = CustomerCardText.T("None", "Keine", "لا شيء"),
            Name = "NoCategories",
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(12, 4, 12, 4),
        };
        if (TryFindResource("ModernButton") is Style smallButton)
        {
            all.Style = smallButton;
            none.Style = smallButton;
        }

        // Setting IsChecked raises each box's Checked handler. The first resulting Invalidate
        // clears the preview, and the remaining calls return early.
        all.Click += (_, _) =>
        {
            foreach (var entry in _categoryBoxes)
            {
                entry.Box.IsChecked = true;
            }
        };
        none.Click += (_, _) =>
        {
            foreach (var entry in _categoryBoxes)
            {
                entry.Box.IsChecked = false;
            }
        };
        var categoryButtons = new StackPanel { Orientation = Orientation.Horizontal };
        categoryButtons.Children.Add(all);
        categoryButtons.Children.Add(none);
        form.Children.Add(categoryButtons);

        // Deleted categories get no checkbox, so they can never be chosen. The rest are ordered by
        // SortOrder, and ties are broken by name.
        foreach (var category in categories
            .Where(c => !c.IsDeleted)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name))
        {
            var box = new CheckBox
            {
                Content = category.Name,
                IsChecked = true,
                FontSize = 14.5,
                Margin = new Thickness(0, 3, 16, 3),
                MinWidth = 120,
            };
            // The automation ID is built from the category name, so the ID changes if the category
            // is renamed.
            AutomationProperties.SetAutomationId(box, "Category_" + category.Name);
            box.Checked += (_, _) => Invalidate();
            box.Unchecked += (_, _) => Invalidate();
            _categoryBoxes.Add((category, box));
            categoryWrap.Children.Add(box);
        }
        form.Children.Add(categoryWrap);

        form.Children.Add(Label(CustomerCardText.T("2. Which prices", "2. Welche Preise", "2. أي الأسعار"), 16));
        form.Children.Add(Row(_restaurant, _takeAway, _delivery));

        form.Children.Add(Label(CustomerCardText.T("3. Change", "3. Änderung", "3. التغيير"), 16));
        form.Children.Add(Row(_percent, _amount, _setTo));
        var valueRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        valueRow.Children.Add(_value);
        valueRow.Children.Add(_unit);
        form.Children.Add(valueRow);
        form.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("A minus lowers the prices, e.g. -10.", "Ein Minus senkt die Preise, z. B. -10.", "علامة الناقص تخفّض الأسعار، مثلاً \u200E-10."),
            FontSize = 12.5,
            Foreground = CustomerCardText.Brush("#6E645A"),
            Margin = new Thickness(0, 4, 0, 0),
        });

        form.Children.Add(Label(CustomerCardText.T("4. Round to", "4. Runden auf", "4. التقريب إلى"), 16));
        form.Children.Add(_rounding);

        var preview = new Button
        {
            Content = CustomerCardText.T("Show preview", "Vorschau anzeigen", "عرض المعاينة"),
            Height = 46,
            Margin = new Thickness(0, 20, 0, 0),
            FontSize = 15.5,
        };
        if (TryFindResource("ModernButton") is Style primary)
        {
            preview.Style = primary;
        }
        AutomationProperties.SetAutomationId(preview, "PreviewButton");

        // The async handler awaits the preview, so the UI stays responsive while the service
        // works.
        preview.Click += async (_, _) => await PreviewAsync();
        form.Children.Add(preview);
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var result = new Border
        {
            Background = CustomerCardText.Brush("#FBF8F3"),
            BorderBrush = CustomerCardText.Brush("#CFC3B1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18),
        };
        Grid.SetColumn(result, 2);
        var panel = new DockPanel();
        var top = new StackPanel();
        top.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("Preview", "Vorschau", "المعاينة"),
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        top.Children.Add(_summary);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);

        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Starts disabled. Only PreviewAsync enables it, and only after a preview that returned
        // rows.
        _apply = new Button
        {
            Content = CustomerCardText.T("Apply prices", "Preise übernehmen", "تطبيق الأسعار"),
            Height = 48,
            MinWidth = 200,
            Padding = new Thickness(18, 0, 18, 0),
            FontSize = 16,
            IsEnabled = false,
            Margin = new Thickness(0, 0, 10, 0),
        };
        if (TryFindResource("ModernPrimaryButton") is Style primaryAction)
        {
            _apply.Style = primaryAction;
        }

        AutomationProperties.SetAutomationId(_apply, "ApplyPricesButton");
        _apply.Click += async (_, _) => await ApplyAsync();
        // IsCancel makes Escape close the window through this button.
        var close = new Button
        {
            Content = CustomerCardText.T("Close", "Schließen", "إغلاق"),
            Height = 48,
            MinWidth = 130,
            IsCancel = true,
        };
        if (TryFindResource("ModernButton") is Style normalAction)
        {
            close.Style = normalAction;
        }

        buttons.Children.Add(_apply);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // Added last so the DockPanel gives it all the space left between the top block and the
        // bottom buttons.
        panel.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        result.Child = panel;
        root.Children.Add(result);

        Content = root;
        // Shows % at start, since percent mode is checked by default.
        UpdateUnit();
        ShowHint(CustomerCardText.T(
            "Choose the change on the left and press “Show preview”.",
            "Links die Änderung wählen und „Vorschau anzeigen“ drücken.",
            "اختر التغيير من اليسار ثم اضغط «عرض المعاينة»."));
        // Focus is set once the window has loaded, so typing can start right away in the value
        // field.
        Loaded += (_, _) => _value.Focus();
    }

    /// <summary>
    /// Offers rounding steps that match the active currency. With decimals, for example two as with
    /// most currencies, the steps are 0, 0.05, 0.10, 0.50 and 1. Without decimals they are 0, 50,
    /// 100, 250, 500 and 1000. Zero is labelled as no rounding. Each item's Tag carries the decimal
    /// step that BuildRequest reads back.
    /// </summary>
    private void FillRounding()
    {
        var fractional = CurrencyInfo.Decimals(CurrencyInfo.ActiveCode) > 0;
        var values = fractional
            ? new[] { 0m, 0.05m, 0.10m, 0.50m, 1m }
            : new[] { 0m, 50m, 100m, 250m, 500m, 1000m };
        foreach (var value in values)
        {
            _rounding.Items.Add(new ComboBoxItem
            {
                Content = value == 0 ? CustomerCardText.T("No rounding", "Nicht runden", "بدون تقريب") : CustomerCardText.Money(value),
                Tag = value,
            });
        }
        // Index 2 selects 0.10 in the fractional list and 100 in the whole-unit list.
        _rounding.SelectedIndex = fractional ? 2 : 2;
    }

    private void UpdateUnit() => _unit.Text =
        _percent.IsChecked == true ? "%" : CurrencyInfo.ActiveCode;

    /// <summary>
    /// Does nothing when no preview is held, so an error or hint already on screen stays while the
    /// user edits. Otherwise it forgets the request, disables saving and replaces the preview rows
    /// with a hint.
    /// </summary>
    private void Invalidate()
    {
        if (_previewed is null)
        {
            return;
        }

        _previewed = null;
        _apply.IsEnabled = false;
        ShowHint(CustomerCardText.T(
            "Something changed: press “Show preview” again.",
            "Etwas wurde geändert: bitte erneut „Vorschau anzeigen“.",
            "تغيّر شيء: اضغط «عرض المعاينة» مرة أخرى."));
    }

    /// <summary>
    /// Validates in a fixed order: price kinds first, then categories, then the number. The first
    /// failure writes its message to the summary and returns null, which makes PreviewAsync stop
    /// without calling the service.
    /// </summary>
    private PriceChangeRequest? BuildRequest()
    {
        var targets = PriceTargets.None;
        if (_restaurant.IsChecked == true)
        {
            targets |= PriceTargets.Restaurant;
        }

        if (_takeAway.IsChecked == true)
        {
            targets |= PriceTargets.TakeAway;
        }

        if (_delivery.IsChecked == true)
        {
            targets |= PriceTargets.Delivery;
        }

        // Flags are combined bitwise, so ticking in-house and delivery yields Restaurant |
        // Delivery. With no box ticked the value stays None, which is rejected here.
        if (targets == PriceTargets.None)
        {
            ShowError(CustomerCardText.T("Choose at least one kind of price.", "Mindestens eine Preisart wählen.", "اختر نوع سعر واحداً على الأقل."));
            return null;
        }

        var categories = _categoryBoxes.Where(c => c.Box.IsChecked == true).Select(c => c.Category.Id).ToList();
        if (categories.Count == 0)
        {
            ShowError(CustomerCardText.T("Choose at least one category.", "Mindestens eine Kategorie wählen.", "اختر تصنيفاً واحداً على الأقل."));
            return null;
        }

        // Only whether the text parses is checked in this method. No sign or range test is done
        // here. On failure, focus returns to the field so the user can correct it.
        if (!DriverSettlementWindow.TryParseAmount(_value.Text, out var value))
        {
            ShowError(CustomerCardText.T("Enter a number.", "Bitte eine Zahl eingeben.", "أدخل رقماً."));
            _value.Focus();
            return null;
        }

        // Percent wins if checked, then Amount. Anything else falls through to SetTo.
        var mode = _percent.IsChecked == true
            ? PriceChangeMode.Percent
            : (_amount.IsChecked == true ? PriceChangeMode.Amount : PriceChangeMode.SetTo);
        // A missing selection, or a Tag that is not a decimal, falls back to 0, which means no
        // rounding.
        var rounding = (_rounding.SelectedItem as ComboBoxItem)?.Tag is decimal step ? step : 0m;
        return new PriceChangeRequest(
            categories.Count == _categoryBoxes.Count ? null : categories,
            targets,
            mode,
            value,
            rounding);
    }

    private async Task PreviewAsync()
    {
        var request = BuildRequest();
        if (request is null)
        {
            return;
        }

        try
        {
            var rows = await _service.PreviewAsync(_restaurantId, request);
            ShowRows(rows);
            // An empty preview leaves nothing to save, so both the request and the apply button
            // are cleared.
            _previewed = rows.Count > 0 ? request : null;
            _apply.IsEnabled = rows.Count > 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // Access-denied errors prefer the application-wide "Common_AccessDenied" string and
            // fall back to the exception message. InvalidOperationException messages go through
            // ErrorText for translation.
            ShowError(ex is UnauthorizedAccessException
                ? System.Windows.Application.Current.TryFindResource("Common_AccessDenied") as string ?? ex.Message
                : ErrorText(ex.Message));
        }
    }

    /// <summary>
    /// Saves the previewed request after a Yes/No confirmation. It returns immediately if no valid
    /// preview is held.
    /// </summary>
    private async Task ApplyAsync()
    {
        if (_previewed is null)
        {
            return;
        }

        // The default result is No, so an accidental Enter does not save.
        var confirm = MessageBox.Show(
            this,
            CustomerCardText.T(
                "Save the new prices now? Orders already taken keep their prices.",
                "Neue Preise jetzt speichern? Bereits erfasste Bestellungen behalten ihre Preise.",
                "حفظ الأسعار الجديدة الآن؟ الطلبات المسجّلة سابقاً تحتفظ بأسعارها."),
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Disabled before the await so a second click cannot send the same request again while the
        // save runs.
        _apply.IsEnabled = false;
        try
        {
            // Sends _previewed, the request the user saw, not a fresh read of the form. Invalidate
            // keeps the two in step by clearing _previewed on any change. The service returns how
            // many prices it changed.
            var changed = await _service.ApplyAsync(_restaurantId, _previewed);
            Changed = true;
            _previewed = null;
            _apply.IsEnabled = false;
            _rows.Children.Clear();
            _summary.Foreground = CustomerCardText.Brush("#2F7A4A");
            _summary.Text = CustomerCardText.T(
                $"✓ {changed} prices changed.",
                $"✓ {changed} Preise geändert.",
                $"✓ تم تغيير {changed} سعراً.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // After a failure _previewed still holds the request, so the button is re-enabled for
            // a retry.
            _apply.IsEnabled = _previewed is not null;
            ShowError(ErrorText(ex.Message));
        }
    }

    /// <summary>
    /// Renders the preview list. It adds a header line, then a category heading every time a row's
    /// category name differs from the previous row's. A category that reappears after another one
    /// therefore gets a second heading. The summary counts rows and distinct product Ids: one
    /// product whose in-house and delivery prices both change gives "2 prices in 1 products".
    /// </summary>
    private void ShowRows(IReadOnlyList<PriceChangeRow> rows)
    {
        _rows.Children.Clear();
        _summary.Foreground = CustomerCardText.Brush("#2A241F");
        if (rows.Count == 0)
        {
            _summary.Text = CustomerCardText.T("No price would change.", "Kein Preis würde sich ändern.", "لن يتغيّر أي سعر.");
            return;
        }

        var products = rows.Select(r => r.ProductId).Distinct().Count();
        _summary.Text = CustomerCardText.T(
            $"{rows.Count} prices in {products} products will change.",
            $"{rows.Count} Preise in {products} Produkten werden geändert.",
            $"سيتغيّر {rows.Count} سعراً في {products} منتجات.");
        _rows.Children.Add(Line(CustomerCardText.T("Product", "Produkt", "المنتج"),
            CustomerCardText.T("Price", "Preisart", "نوع السعر"),
            CustomerCardText.T("Old", "Alt", "القديم"),
            CustomerCardText.T("New", "Neu", "الجديد"),
            true));

        string? currentCategory = null;
        foreach (var row in rows)
        {
            if (row.CategoryName != currentCategory)
            {
                currentCategory = row.CategoryName;
                _rows.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(row.CategoryName)
                        ? CustomerCardText.T("Without category", "Ohne Kategorie", "بدون تصنيف")
                        : row.CategoryName,
                    FontWeight = FontWeights.Bold,
                    Foreground = CustomerCardText.Brush("#1F6B5E"),
                    Margin = new Thickness(6, 10, 6, 2),
                });
            }

            // Variant rows show as the product name, an en dash, then the variant label. Rows
            // without a variant show the product name alone.
            var name = string.IsNullOrWhiteSpace(row.VariantLabel)
                ? row.ProductName
                : row.ProductName + " – " + row.VariantLabel;
            _rows.Children.Add(Line(
                name,
                TargetName(row.Target),
                CustomerCardText.Money(row.OldPrice),
                CustomerCardText.Money(row.NewPrice),
                false,
                row.NewPrice > row.OldPrice));
        }
    }

    /// <summary>
    /// Builds one four-column row. The first column takes the remaining width, and the others have
    /// fixed widths of 120, 120 and 130. The header flag switches the font size, the weight and the
    /// grey colour. The up flag matters only for the new-price column of data rows.
    /// </summary>
    private static FrameworkElement Line(string name, string kind, string oldPrice, string newPrice, bool header, bool? up = null)
    {
        var grid = new Grid { Margin = new Thickness(6, 3, 6, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        foreach (var (value, column) in new[] { (name, 0), (kind, 1), (oldPrice, 2), (newPrice, 3) })
        {
            var cell = new TextBlock
            {
                Text = value,
                FontSize = header ? 13 : 14.5,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = header || column == 3 ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = CustomerCardText.Brush(header ? "#6E645A" : column == 3 ? (up == true ? "#2F7A4A" : "#B0412F") : column == 2 ? "#8A7F72" : "#2A241F"),
                TextAlignment = column >= 2 ? TextAlignment.Right : TextAlignment.Left,
                TextDecorations = !header && column == 2 ? TextDecorations.Strikethrough : null,
            };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        return grid;
    }

    /// <summary>
    /// Any value other than Restaurant or TakeAway is labelled Delivery, including a combined flag
    /// value or None.
    /// </summary>
    private static string TargetName(PriceTargets target) => target switch
    {
        PriceTargets.Restaurant => CustomerCardText.T("In-house", "Im Haus", "داخل المطعم"),
        PriceTargets.TakeAway => CustomerCardText.T("Pick-up", "Abholung", "سفري"),
        _ => CustomerCardText.T("Delivery", "Lieferung", "توصيل"),
    };

    /// <summary>
    /// Matches three English messages exactly and returns their German or Arabic form, passing the
    /// English message through unchanged. Any other message, including a null one, goes to
    /// MenuText.T. A message that differs by even one character falls through to that default.
    /// </summary>
    private static string ErrorText(string? message) => message switch
    {
        "The percentage must be between -99 and 1000."
            => CustomerCardText.T(message, "Der Prozentsatz muss zwischen -99 und 1000 liegen.", "النسبة يجب أن تكون بين \u200E-99 و 1000."),
        "Enter a change other than zero."
            => CustomerCardText.T(message, "Bitte eine Änderung ungleich null eingeben.", "أدخل تغييراً لا يساوي صفراً."),
        "The amount is not valid."
            => CustomerCardText.T(message, "Der Betrag ist ungültig.", "المبلغ غير صحيح."),
        _ => MenuText.T(message)
    };

    /// <summary>
    /// Clears the preview rows, unlike ShowError, which leaves any rows visible under the red
    /// message.
    /// </summary>
    private void ShowHint(string text)
    {
        _rows.Children.Clear();
        _summary.Foreground = CustomerCardText.Brush("#6E645A");
        _summary.Text = text;
    }

    private void ShowError(string text)
    {
        _summary.Foreground = CustomerCardText.Brush("#B0412F");
        _summary.Text = text;
    }

    /// <summary>
    /// Section heading. The first section uses a top margin of 0, and later sections pass 16 to
    /// separate them.
    /// </summary>
    private static TextBlock Label(string text, double top = 0) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        FontSize = 15.5,
        Foreground = CustomerCardText.Brush("#2A241F"),
        Margin = new Thickness(0, top, 0, 8),
    };

    /// <summary>
    /// A WrapPanel lets the options move to a new line when the left column is too narrow to fit
    /// them side by side.
    /// </summary>
    private static WrapPanel Row(params UIElement[] items)
    {
        var panel = new WrapPanel();
        foreach (var item in items)
        {
            panel.Children.Add(item);
        }

        return panel;
    }
}
