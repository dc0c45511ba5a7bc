/*
 * Builds a modal dialog for picking a product's add-on options group by group, keeping each
 * group's selection count between its minimum and maximum and showing the running total. The
 * constructor lays out a header, a bottom bar with price, missing-groups text and buttons, and one
 * card per group from BuildGroup. BuildGroup records each option's chip and each group's status
 * text in dictionaries, and Toggle and Refresh later look these up by id. Toggle changes the
 * shared set of chosen ids, and Refresh redraws every chip, status line, the total and the Add
 * button's enabled state from that set. AddOnText and its extensions split a stored
 * comma-separated add-on string into items and wrap items with no right-to-left characters in
 * left-to-right marks for display and kitchen text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public sealed class AddOnSelectionWindow : Window
{
    /// <summary>
    /// Group order as given sets the order of the cards, of SelectedOptionIds and of the names
    /// listed in the missing-groups text.
    /// </summary>
    private readonly IReadOnlyList<AddOnGroup> _groups;
    private readonly decimal _basePrice;
    /// <summary>
    /// The set of selected option ids is the only selection state; chips, status lines, total and
    /// Add button are all redrawn from it.
    /// </summary>
    private readonly HashSet<Guid> _chosen = new();
    private readonly Dictionary<Guid, Button> _chips = new();
    /// <summary>
    /// Filled by BuildGroup for every group and read by Toggle and Refresh, so those lookups assume
    /// BuildGroup already ran for the group.
    /// </summary>
    private readonly Dictionary<Guid, TextBlock> _groupStatus = new();
    private readonly TextBlock _price = new()
    {
        FontSize = 22,
        FontWeight = FontWeights.Bold,
        Foreground = (Brush)CustomerCardText.Brush("#F5EFE6"),
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _missing = new()
    {
        FontSize = 14,
        Foreground = (Brush)CustomerCardText.Brush("#F2C48D"),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(16, 0, 16, 0)
    };
    private readonly Button _ok;

    /// <summary>
    /// Walks groups and options in declared order, so the result follows display order and not
    /// click order: with options A, B, C and clicks on C then A, the list is A, C.
    /// </summary>
    public List<Guid> SelectedOptionIds => _groups.SelectMany(g => g.Options).Where(o => _chosen.Contains(o.Id)).Select(o => o.Id).ToList();

    public AddOnSelectionWindow(string productName, IReadOnlyList<AddOnGroup> groups, decimal basePrice)
    {
        _groups = groups;
        _basePrice = basePrice;
        Title = productName;
        Width = 900;
        Height = 700;
        MinWidth = 640;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)CustomerCardText.Brush("#EDE5D8");
        CustomerCardText.Directions(this);

        var root = new DockPanel();

        var header = new StackPanel { Margin = new Thickness(24, 20, 24, 8) };
        header.Children.Add(new TextBlock
        {
            Text = productName,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)CustomerCardText.Brush("#2A241F"),
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("Choose the add-ons. Groups marked “required” must be answered.",
                "Zusatzartikel wählen. Gruppen mit „Pflicht“ müssen ausgewählt werden.",
                "اختر الإضافات. المجموعات المكتوب عليها «إلزامي» يجب الاختيار منها."),
            FontSize = 14,
            Foreground = (Brush)CustomerCardText.Brush("#6E645A"),
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // The header and bar are docked before the ScrollViewer is added, so the ScrollViewer, as
        // the last child, fills the space left between them.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var bar = new Border { Background = (Brush)CustomerCardText.Brush("#2A241F"), Padding = new Thickness(24, 14, 24, 14) };
        var barRow = new Grid();
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barRow.Children.Add(_price);
        Grid.SetColumn(_missing, 1);
        barRow.Children.Add(_missing);
        var cancel = new Button
        {
            Content = CustomerCardText.T("Cancel", "Abbrechen", "إلغاء"),
            Height = 48,
            MinWidth = 130,
            Padding = new Thickness(16, 0, 16, 0),
            IsCancel = true,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // The shared style is applied only when the resource is found; otherwise the button keeps
        // its default look.
        if (TryFindResource("ModernButton") is Style cancelStyle) cancel.Style = cancelStyle;
        Grid.SetColumn(cancel, 2);
        barRow.Children.Add(cancel);
        _ok = new Button
        {
            Content = CustomerCardText.T("Add", "Hinzufügen", "إضافة"),
            Height = 48,
            MinWidth = 170,
            Padding = new Thickness(18, 0, 18, 0),
            IsDefault = true,
            FontSize = 17
        };
        if (TryFindResource("ModernPrimaryButton") is Style okStyle) _ok.Style = okStyle;
        AutomationProperties.SetAutomationId(_ok, "AddOnConfirm");
        // DialogResult is set only when no group is below its minimum; because IsDefault is set,
        // Enter runs this same check.
        _ok.Click += (_, _) => { if (Missing().Count == 0) DialogResult = true; };
        Grid.SetColumn(_ok, 3);
        barRow.Children.Add(_ok);
        bar.Child = barRow;
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        var body = new StackPanel { Margin = new Thickness(24, 8, 24, 16) };
        var groupIndex = 0;
        // The running index feeds the positional automation ids built in BuildGroup.
        foreach (var group in groups) body.Children.Add(BuildGroup(group, groupIndex++));
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = root;
        // The first Refresh fills the status texts, shows the base price alone and disables Add
        // when any group has a minimum above zero.
        Refresh();
    }

    /// <summary>
    /// Returns one card for the group and registers its status text and all its option chips for
    /// later redraws.
    /// </summary>
    private FrameworkElement BuildGroup(AddOnGroup group, int groupIndex)
    {
        var card = new Border
        {
            Background = (Brush)CustomerCardText.Brush("#FBF8F3"),
            BorderBrush = (Brush)CustomerCardText.Brush(group.IsMandatory ? "#B7791F" : "#CFC3B1"),
            BorderThickness = new Thickness(group.IsMandatory ? 2 : 1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 14),
            Margin = new Thickness(0, 0, 0, 12)
        };
        var stack = new StackPanel();
        var titleRow = new WrapPanel();
        titleRow.Children.Add(new TextBlock
        {
            Text = group.Name,
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)CustomerCardText.Brush("#2A241F"),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        titleRow.Children.Add(Tag(group.IsMandatory
            ? CustomerCardText.T("Required", "Pflicht", "إلزامي")
            : CustomerCardText.T("Optional", "Optional", "اختياري"),
            group.IsMandatory));
        var status = new TextBlock
        {
            FontSize = 14,
            Foreground = (Brush)CustomerCardText.Brush("#6E645A"),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _groupStatus[group.Id] = status;
        titleRow.Children.Add(status);
        stack.Children.Add(titleRow);

        var options = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var optionIndex = 0;
        foreach (var option in group.Options)
        {
            var chip = new Button
            {
                FontSize = 16,
                MinHeight = 52,
                MinWidth = 140,
                Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(0, 6, 10, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(2),
                Template = ChipTemplate(),
                Focusable = true
            };
            var face = new StackPanel();
            face.Children.Add(new TextBlock
            {
                Text = option.Name,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 220
            });
            // Options priced at zero show only their name; the leading left-to-right mark keeps
            // the plus sign before the amount in a right-to-left layout.
            if (option.Price != 0)
                face.Children.Add(new TextBlock
                {
                    Text = "\u200E+" + CustomerCardText.Money(option.Price),
                    FontSize = 13.5,
                    Opacity = 0.85,
                    TextAlignment = TextAlignment.Center
                });
            chip.Content = face;
            // Ids are positional, so the third option of the first group is AddOn_0_2, and
            // reordering the groups or options changes them.
            AutomationProperties.SetAutomationId(chip, $"AddOn_{groupIndex}_{optionIndex++}");
            AutomationProperties.SetName(chip, option.Name);
            // Each pass of the loop captures its own group and option, so every chip toggles its
            // own option.
            chip.Click += (_, _) => Toggle(group, option);
            _chips[option.Id] = chip;
            options.Children.Add(chip);
        }
        stack.Children.Add(options);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// A click on a chosen option always removes it. In a single-choice group, a click replaces the
    /// current pick: with A chosen, clicking B clears A and adds B. In other groups, a click on a
    /// full group only turns the status red and adds nothing: with MaxSelect 3 and three chosen, a
    /// fourth is refused. A MaxSelect of zero or less refuses every add.
    /// </summary>
    private void Toggle(AddOnGroup group, AddOnOption option)
    {
        // Removal is allowed even if it drops the group below its minimum; Refresh then disables
        // Add and lists the group as missing.
        if (_chosen.Remove(option.Id)) { Refresh(); return; }
        var picked = group.Options.Where(o => _chosen.Contains(o.Id)).ToList();
        if (group.MaxSelect == 1)
        {
            foreach (var o in picked) _chosen.Remove(o.Id);
        }
        else if (picked.Count >= group.MaxSelect)
        {
            _groupStatus[group.Id].Foreground = (Brush)CustomerCardText.Brush("#B0412F");
            return;
        }
        _chosen.Add(option.Id);
        Refresh();
        // Focus moves to Add once every minimum is met, so Enter or a tap confirms next.
        if (Missing().Count == 0) _ok.Focus();
    }

    /// <summary>
    /// Groups whose chosen count is under MinSelect, in group order; a group with MinSelect 0 never
    /// appears.
    /// </summary>
    private List<AddOnGroup> Missing() => _groups
        .Where(g => g.Options.Count(o => _chosen.Contains(o.Id)) < g.MinSelect)
        .ToList();

    private void Refresh()
    {
        foreach (var group in _groups)
        {
            var count = group.Options.Count(o => _chosen.Contains(o.Id));
            // MaxSelect 1 always reads as choose 1, even when MinSelect is 0. For MinSelect 1,
            // MaxSelect 3 and two picks, the status shows choose 1 to 3 · 2/3.
            var rule = group.MaxSelect == 1
                ? CustomerCardText.T("choose 1", "1 auswählen", "اختر واحداً")
                : group.MinSelect > 0
                    ? CustomerCardText.T($"choose {group.MinSelect} to {group.MaxSelect}",
                        $"{group.MinSelect} bis {group.MaxSelect} auswählen",
                        $"اختر من {group.MinSelect} إلى {group.MaxSelect}")
                    : CustomerCardText.T($"up to {group.MaxSelect}",
                        $"bis zu {group.MaxSelect}",
                        $"حتى {group.MaxSelect}");
            var st = _groupStatus[group.Id];
            st.Text = group.MaxSelect > 1 ? $"{rule} · {count}/{group.MaxSelect}" : rule;
            // Resets the red colour that Toggle sets when a group is full.
            st.Foreground = (Brush)CustomerCardText.Brush("#6E645A");
            foreach (var option in group.Options)
            {
                var on = _chosen.Contains(option.Id);
                var chip = _chips[option.Id];
                chip.Background = (Brush)CustomerCardText.Brush(on ? "#1F6B5E" : "#F3ECE1");
                chip.Foreground = (Brush)CustomerCardText.Brush(on ? "#FFFFFF" : "#2A241F");
                chip.BorderBrush = (Brush)CustomerCardText.Brush(on ? "#1F6B5E" : "#CFC3B1");
                // Exposes selection to UI automation, because the chip is a plain Button with no
                // checked state.
                AutomationProperties.SetItemStatus(chip, on ? "selected" : "");
            }
        }
        // For example, a base of 8.50 with chosen options at 1.00 and 0.50 totals 10.00.
        var total = _basePrice + _groups.SelectMany(g => g.Options).Where(o => _chosen.Contains(o.Id)).Sum(o => o.Price);
        _price.Text = CustomerCardText.Money(total);
        var stillMissing = Missing();
        // Keeps the button off while anything is missing; the Click handler checks the same
        // condition again.
        _ok.IsEnabled = stillMissing.Count == 0;
        _missing.Text = stillMissing.Count == 0
            ? string.Empty
            : CustomerCardText.T("Still to choose: ", "Noch auswählen: ", "بقي الاختيار من: ")
              + string.Join(", ", stillMissing.Select(g => g.Name));
    }

    /// <summary>
    /// Builds the pill label; the strong variant uses amber with white text.
    /// </summary>
    private static Border Tag(string text, bool strong) =>
        new()
        {
            Background = (Brush)CustomerCardText.Brush(strong ? "#B7791F" : "#E5DCCE"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 2, 10, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)CustomerCardText.Brush(strong ? "#FFFFFF" : "#4D453D")
            }
        };

    /// <summary>
    /// Replaces the Button's default chrome with a rounded border. Its background, border brush,
    /// thickness and padding are bound to the button, so the colours Refresh sets on the chip show
    /// through.
    /// </summary>
    private static ControlTemplate ChipTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        foreach (var (prop, path) in new[]
        {
            (Border.BackgroundProperty, "Background"),
            (Border.BorderBrushProperty, "BorderBrush"),
            (Border.BorderThicknessProperty, "BorderThickness"),
            (Border.PaddingProperty, "Padding")
        })
        {
            border.SetBinding(prop, new System.Windows.Data.Binding(path)
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
        }
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        border.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }
}

public static class AddOnText
{
    /// <summary>
    /// Splits only on a comma followed by a space, so "Cheese, Bacon" gives two items, while
    /// "Cheese,Bacon" stays one. Null or whitespace gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Items(string? addOns) =>
        string.IsNullOrWhiteSpace(addOns)
            ? Array.Empty<string>()
            : addOns.Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Each item gets a plus prefix, and items are joined by three spaces on one line.
    /// </summary>
    public static string Lines(string? addOns) =>
        string.Join("   ", Items(addOns).Select(x => Ltr("+ " + x)));

    /// <summary>
    /// Items with no right-to-left characters are wrapped in left-to-right marks, so the plus
    /// prefix stays on their left inside right-to-left text.
    /// </summary>
    internal static string Ltr(string text) => IsLatin(text) ? "\u200E" + text + "\u200E" : text;

    /// <summary>
    /// U+0590 to U+08FF covers the Hebrew, Arabic, Syriac and nearby script blocks.
    /// </summary>
    private static bool IsLatin(string text) => !text.Any(c => c is >= '\u0590' and <= '\u08FF');
}

public static class AddOnTextExtensions
{
    /// <summary>
    /// "Cheese, Bacon" becomes " (+ Cheese, + Bacon)" with the marks around each item; an item with
    /// no add-ons gets an empty string.
    /// </summary>
    public static string AddOnSuffix(this RestaurantPOS.Domain.OrderItem item)
    {
        var items = AddOnText.Items(item.AddOns);
        return items.Count == 0 ? string.Empty : " (" + string.Join(", ", items.Select(x => AddOnText.Ltr("+ " + x))) + ")";
    }

    /// <summary>
    /// Puts the trimmed variant label first if present, then one plus-prefixed line per add-on; the
    /// result is empty when there is neither.
    /// </summary>
    public static string KitchenDetail(this RestaurantPOS.Domain.OrderItem item)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.VariantLabel)) lines.Add(item.VariantLabel.Trim());
        lines.AddRange(AddOnText.Items(item.AddOns).Select(x => AddOnText.Ltr("+ " + x)));
        return string.Join("\n", lines);
    }
}
