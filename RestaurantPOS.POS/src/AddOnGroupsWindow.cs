/*
 * Builds a two-column editor for one restaurant's add-on groups, with saved groups listed on the
 * left and a card on the right for editing one group's name, required flag, maximum count and
 * option rows. ReloadAsync fetches the groups from IAddOnService into _groups, and ShowGroups
 * draws them. Edit copies one group, or nothing for a new one, into the card controls and records
 * it in _editing. SaveAsync reads the card back into a fresh AddOnGroup, sends it, reloads and
 * re-selects the saved copy. DeleteAsync and AssignAsync act on _editing, and all status and error
 * text goes to the single _message block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// Manages the add-on groups of one restaurant. A group is a list of options;
/// the group is then ticked on products, which asks at pick time what is wished.
public sealed class AddOnGroupsWindow : Window
{
    /// <summary>
    /// Every load, save, delete and category assignment goes through this service, always scoped by
    /// _restaurantId.
    /// </summary>
    private readonly IAddOnService _service;
    private readonly Guid _restaurantId;
    /// <summary>
    /// The categories offered in the assign dropdown, already filtered and ordered by the
    /// constructor.
    /// </summary>
    private readonly IReadOnlyList<ProductCategory> _categories;
    /// <summary>
    /// Snapshot from the last successful reload; it is replaced as a whole, and kept unchanged if a
    /// reload throws.
    /// </summary>
    private List<AddOnGroup> _groups = [];
    /// <summary>
    /// The group shown in the card, or null while a new unsaved group is typed. Its Id decides the
    /// Id sent on save, and its presence enables delete and assign.
    /// </summary>
    private AddOnGroup? _editing;

    private readonly StackPanel _groupList = new();
    private readonly TextBox _name;
    private readonly CheckBox _required;
    private readonly TextBox _max;
    /// <summary>
    /// Holds one Grid per option, built by AddOptionRow. SaveAsync and FocusLastOption rely on each
    /// child being a Grid whose first two children are the name box and the price box.
    /// </summary>
    private readonly StackPanel _options;
    /// <summary>
    /// Shared status line: success messages set it green, ShowError sets it red, and Edit and
    /// SaveAsync clear it first.
    /// </summary>
    private readonly TextBlock _message;
    private readonly ComboBox _category;
    private readonly Button _delete;
    private readonly Button _assign;

    public AddOnGroupsWindow(
        IAddOnService service,
        Guid restaurantId,
        IReadOnlyList<ProductCategory> categories)
    {
        _service = service;
        _restaurantId = restaurantId;
        // Deleted categories are dropped and the rest are sorted by SortOrder with Name breaking
        // ties, so the dropdown order does not depend on the order passed in.
        _categories = categories.Where(c => !c.IsDeleted).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();

        Title = CustomerCardText.T("Add-ons", "Zusatzartikel", "الإضافات");
        Width = 1080;
        Height = 760;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = CustomerCardText.Brush("#EDE5D8");
        CustomerCardText.Directions(this);

        _name = new TextBox { Height = 40, FontSize = 16, VerticalContentAlignment = VerticalAlignment.Center };
        _required = new CheckBox
        {
            FontSize = 15,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The number box is fixed left to right so its digits read the same whatever flow
        // direction the window is given.
        _max = new TextBox { Height = 38, Width = 70, FontSize = 16, FlowDirection = FlowDirection.LeftToRight, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
        _options = new StackPanel();
        _message = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        _category = new ComboBox
        {
            Height = 38,
            MinWidth = 200,
            FontSize = 14.5
        };
        // The shared ModernTextBox style is applied only when the resource can be found; otherwise
        // the boxes keep the default look.
        foreach (var textBox in new[] { _name, _max })
        {
            if (TryFindResource("ModernTextBox") is Style inputStyle) textBox.Style = inputStyle;
        }

        // Fixed automation ids let UI automation find these controls whichever language the labels
        // are shown in.
        AutomationProperties.SetAutomationId(_name, "GroupName");
        AutomationProperties.SetAutomationId(_required, "GroupRequired");
        AutomationProperties.SetAutomationId(_max, "GroupMax");
        AutomationProperties.SetAutomationId(_category, "GroupCategory");
        _required.Content = CustomerCardText.T("Required: the cashier must choose before the product is added",
            "Pflicht: muss vor dem Hinzufügen ausgewählt werden",
            "إلزامي: يجب الاختيار قبل إضافة المنتج للطلب");

        var root = new Grid { Margin = new Thickness(22) };
        // The list gets a fixed 300-wide column and the gap a 20-wide one; the card takes all
        // remaining width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        var leftPanel = new DockPanel();
        var listHeader = new StackPanel();
        listHeader.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = CustomerCardText.Brush("#2A241F")
        });
        listHeader.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("Groups of choices for products, e.g. crust, extras, sauce.",
                "Auswahlgruppen für Produkte, z. B. Boden, Extras, Soße.",
                "مجموعات اختيار للمنتجات، مثلاً: العجينة، إضافات، صلصة."),
            FontSize = 13.5,
            Foreground = CustomerCardText.Brush("#6E645A"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 12)
        });
        var newButton = PrimaryButton(CustomerCardText.T("+ New group", "+ Neue Gruppe", "+ مجموعة جديدة"));
        AutomationProperties.SetAutomationId(newButton, "NewGroupButton");
        newButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        newButton.Margin = new Thickness(0, 0, 0, 12);
        // Passing null blanks the card and clears _editing, so the next save is sent with
        // Guid.Empty as its Id.
        newButton.Click += (_, _) => Edit(null);
        listHeader.Children.Add(newButton);
        DockPanel.SetDock(listHeader, Dock.Top);
        leftPanel.Children.Add(listHeader);
        // Only the group list scrolls; the header above it is docked to the top and stays in
        // place.
        leftPanel.Children.Add(new ScrollViewer { Content = _groupList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(leftPanel);

        // Right: the one card being edited.
        var card = new Border
        {
            Background = CustomerCardText.Brush("#FBF8F3"),
            BorderBrush = CustomerCardText.Brush("#CFC3B1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20)
        };
        Grid.SetColumn(card, 2);
        root.Children.Add(card);

        var cardPanel = new DockPanel();
        card.Child = cardPanel;
        var cardHeader = new StackPanel();
        cardHeader.Children.Add(Label(CustomerCardText.T("Group name", "Name der Gruppe", "اسم المجموعة")));
        cardHeader.Children.Add(_name);
        cardHeader.Children.Add(_required);

        var minMax = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        minMax.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("At most this many can be chosen:", "Höchstens auswählbar:", "أقصى عدد يمكن اختياره:"),
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });
        minMax.Children.Add(_max);
        cardHeader.Children.Add(minMax);
        cardHeader.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("1 = a single choice (e.g. crust). More = several extras.",
                "1 = genau eine Auswahl (z. B. Boden). Mehr = mehrere Extras.",
                "1 = اختيار واحد فقط (مثل العجينة). أكثر = عدة إضافات."),
            FontSize = 12.5,
            Foreground = CustomerCardText.Brush("#6E645A"),
            Margin = new Thickness(0, 4, 0, 0)
        });

        var optionsHeader = new Grid { Margin = new Thickness(0, 16, 0, 4) };
        optionsHeader.ColumnDefinitions.Add(new ColumnDefinition());
        optionsHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        optionsHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        optionsHeader.Children.Add(Label(CustomerCardText.T("Option", "Auswahl", "الخيار")));
        // The price column header carries the active currency code in all three languages.
        var priceLabel = Label(CustomerCardText.T($"Extra price ({CurrencyInfo.ActiveCode})", $"Aufpreis ({CurrencyInfo.ActiveCode})", $"سعر إضافي ({CurrencyInfo.ActiveCode})"));
        Grid.SetColumn(priceLabel, 1);
        optionsHeader.Children.Add(priceLabel);
        cardHeader.Children.Add(optionsHeader);
        DockPanel.SetDock(cardHeader, Dock.Top);
        cardPanel.Children.Add(cardHeader);

        var cardFooter = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var addOption = Button(CustomerCardText.T("+ Add option", "+ Auswahl hinzufügen", "+ إضافة خيار"));
        AutomationProperties.SetAutomationId(addOption, "AddOptionButton");
        addOption.HorizontalAlignment = HorizontalAlignment.Left;
        // A new row gets Guid.Empty as its Tag, so SaveAsync sends it without an option Id.
        // Focusing its name box lets the user type into it at once.
        addOption.Click += (_, _) => { AddOptionRow(string.Empty, 0m, Guid.Empty); FocusLastOption(); };
        cardFooter.Children.Add(addOption);

        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var save = PrimaryButton(CustomerCardText.T("Save group", "Gruppe speichern", "حفظ المجموعة"));
        AutomationProperties.SetAutomationId(save, "SaveGroupButton");
        // Only the exception types caught inside SaveAsync, DeleteAsync and AssignAsync are
        // handled; the click handlers add no handling of their own.
        save.Click += async (_, _) => await SaveAsync();
        actions.Children.Add(save);
        _delete = Button(CustomerCardText.T("Delete group", "Gruppe löschen", "حذف المجموعة"));
        _delete.Foreground = CustomerCardText.Brush("#B0412F");
        _delete.Margin = new Thickness(10, 0, 0, 0);
        AutomationProperties.SetAutomationId(_delete, "DeleteGroupButton");
        _delete.Click += async (_, _) => await DeleteAsync();
        actions.Children.Add(_delete);
        cardFooter.Children.Add(actions);

        // Give the group to every product of a category at once.
        var assignRow = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        assignRow.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("Give this group to every product of:",
                "Diese Gruppe allen Produkten zuweisen von:",
                "أضف هذه المجموعة لكل منتجات:"),
            FontSize = 14.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });
        foreach (var category in _categories)
        {
            // Each item stores the category Id in Tag, and AssignAsync reads that Id back rather
            // than the display name.
            _category.Items.Add(new ComboBoxItem { Content = category.Name, Tag = category.Id });
        }
        // The first category is preselected so Assign works without opening the dropdown. With no
        // categories the box stays empty and AssignAsync returns without doing anything.
        if (_category.Items.Count > 0) _category.SelectedIndex = 0;
        assignRow.Children.Add(_category);
        _assign = Button(CustomerCardText.T("Assign", "Zuweisen", "إضافة"));
        _assign.Margin = new Thickness(10, 0, 0, 0);
        AutomationProperties.SetAutomationId(_assign, "AssignCategoryButton");
        _assign.Click += async (_, _) => await AssignAsync();
        assignRow.Children.Add(_assign);
        cardFooter.Children.Add(assignRow);

        cardFooter.Children.Add(_message);
        DockPanel.SetDock(cardFooter, Dock.Bottom);
        cardPanel.Children.Add(cardFooter);
        // Added last so the DockPanel's fill behaviour gives the option rows all the space between
        // the docked header and footer.
        cardPanel.Children.Add(new ScrollViewer { Content = _options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = root;
        // Groups load only once the window is loaded. After that the first group is opened, or a
        // blank card appears when there are none.
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
            Edit(_groups.FirstOrDefault());
        };
    }

    /// <summary>
    /// On failure the message is shown and the previous _groups is kept; the list is redrawn either
    /// way.
    /// </summary>
    private async Task ReloadAsync()
    {
        try { _groups = [.. await _service.GetGroupsAsync(_restaurantId)]; }
        catch (Exception ex) { ShowError(MenuText.T(ex.Message)); }
        ShowGroups();
    }

    /// <summary>
    /// The list is rebuilt from scratch on each call. Selection is found by comparing Ids with
    /// _editing, so a freshly reloaded copy of the same group still shows as selected.
    /// </summary>
    private void ShowGroups()
    {
        _groupList.Children.Clear();
        if (_groups.Count == 0)
        {
            _groupList.Children.Add(new TextBlock
            {
                Text = CustomerCardText.T("No groups yet.", "Noch keine Gruppen.", "لا توجد مجموعات بعد."),
                FontSize = 14,
                Foreground = CustomerCardText.Brush("#6E645A"),
                Margin = new Thickness(4, 8, 4, 0)
            });
            return;
        }

        // Counts the buttons so their automation ids run Group0, Group1 and so on, in list order.
        var i = 0;
        foreach (var group in _groups)
        {
            var selected = _editing?.Id == group.Id;
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = group.Name,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // The subtitle joins the rule text from ProductsView.GroupRule with the option count;
            // a group with 3 options ends in "· 3 options".
            content.Children.Add(new TextBlock
            {
                Text = $"{ProductsView.GroupRule(group)} · {CustomerCardText.T($"{group.Options.Count} options", $"{group.Options.Count} Auswahlen", $"{group.Options.Count} خيارات")}",
                FontSize = 12.5,
                Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap
            });

            var button = new Button
            {
                Content = content,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Background = CustomerCardText.Brush(selected ? "#1F6B5E" : "#FBF8F3"),
                Foreground = CustomerCardText.Brush(selected ? "#FFFFFF" : "#2A241F"),
                BorderBrush = CustomerCardText.Brush(selected ? "#1F6B5E" : "#CFC3B1"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            AutomationProperties.SetAutomationId(button, $"Group{i++}");
            // The foreach variable is fresh on each iteration, so each button opens its own group.
            button.Click += (_, _) => Edit(group);
            _groupList.Children.Add(button);
        }
    }

    /// Fill the card with a group being edited, or blank for a new one.
    private void Edit(AddOnGroup? group)
    {
        _editing = group;
        _message.Text = string.Empty;
        _name.Text = group?.Name ?? string.Empty;
        // Only an explicit true ticks the box; a null group leaves it unticked. SaveAsync writes
        // the box back as MinSelect 1 or 0.
        _required.IsChecked = group?.IsMandatory == true;
        // A new group defaults to a maximum of 1. The value is written with the invariant culture
        // to match the invariant parse in SaveAsync.
        _max.Text = (group?.MaxSelect ?? 1).ToString(CultureInfo.InvariantCulture);
        _options.Children.Clear();
        foreach (var option in group?.Options ?? [])
        {
            AddOptionRow(option.Name, option.Price, option.Id);
        }
        // A fresh group starts with two empty rows, ready to type into.
        if (_options.Children.Count == 0)
        {
            AddOptionRow(string.Empty, 0m, Guid.Empty);
            AddOptionRow(string.Empty, 0m, Guid.Empty);
        }
        // Delete and assign need an Id that has already been saved, so both stay disabled while
        // the card holds a new group.
        _delete.IsEnabled = _assign.IsEnabled = group is not null;
        // Redrawn after _editing is set so the highlight moves to this group.
        ShowGroups();
        _name.Focus();
    }

    /// One editable line: the option's name and the price it adds.
    private void AddOptionRow(string name, decimal price, Guid id)
    {
        // The Tag carries the option Id, which is Guid.Empty for new rows, so SaveAsync can send
        // the same Id back for existing options.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6), Tag = id };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });

        var nameBox = new TextBox { Text = name, Height = 38, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var priceBox = new TextBox
        {
            Text = price == 0m ? string.Empty : price.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture),
            Height = 38,
            FontSize = 15,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (TryFindResource("ModernTextBox") is Style inputStyle)
        {
            nameBox.Style = inputStyle;
            priceBox.Style = inputStyle;
        }
        // The index is the row count before this row is added, so ids run OptionName0, OptionName1
        // and so on. Removing a row does not renumber the others.
        var index = _options.Children.Count;
        AutomationProperties.SetAutomationId(nameBox, "OptionName" + index);
        AutomationProperties.SetAutomationId(priceBox, "OptionPrice" + index);
        var remove = new Button
        {
            Content = "✕",
            Width = 38,
            Height = 38,
            Margin = new Thickness(8, 0, 0, 0),
            Foreground = CustomerCardText.Brush("#B0412F"),
            ToolTip = CustomerCardText.T("Remove", "Entfernen", "حذف")
        };
        if (TryFindResource("ModernButton") is Style buttonStyle) remove.Style = buttonStyle;
        // Removing a row only takes it off the panel. Nothing reaches the service until save, and
        // then the removed option is simply absent from the group that is sent.
        remove.Click += (_, _) => _options.Children.Remove(row);
        Grid.SetColumn(priceBox, 1);
        Grid.SetColumn(remove, 2);
        row.Children.Add(nameBox);
        row.Children.Add(priceBox);
        row.Children.Add(remove);
        _options.Children.Add(row);
    }

    private void FocusLastOption()
    {
        // Guards the empty panel. The name box is focused only when the last child has the
        // expected Grid and TextBox shape.
        if (_options.Children.Count <= 0) return;
        if (_options.Children[^1] is Grid row && row.Children[0] is TextBox nameBox)
        {
            nameBox.Focus();
        }
    }

    private async Task SaveAsync()
    {
        _message.Text = string.Empty;
        // Accepts only a whole number of at least 1 in the invariant culture: "3" passes, while
        // "0", "", "-2" and "2.5" show the error and nothing is sent.
        if (!int.TryParse(_max.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) || max < 1)
        {
            ShowError(CustomerCardText.T("“At most” must be a number of 1 or more.",
                "„Höchstens“ muss eine Zahl ab 1 sein.",
                "«أقصى عدد» يجب أن يكون رقماً من 1 فأكثر."));
            return;
        }

        // With no group in the card the Id is Guid.Empty. The name is sent untrimmed, and an empty
        // name is left for the service to reject.
        var group = new AddOnGroup
        {
            Id = _editing?.Id ?? Guid.Empty,
            Name = _name.Text,
            MaxSelect = max,
            MinSelect = _required.IsChecked == true ? 1 : 0
        };
        // Rows are read in on-screen order. The cast to Grid assumes every child was made by
        // AddOptionRow.
        foreach (Grid row in _options.Children)
        {
            var name = ((TextBox)row.Children[0]).Text.Trim();
            var priceText = ((TextBox)row.Children[1]).Text.Trim();
            // Fully blank rows, such as unused starter rows, are skipped rather than treated as
            // errors.
            if (name.Length == 0 && priceText.Length == 0) continue;
            // An empty price stays 0. "Cheese" with no price becomes an option at 0, and "Cheese"
            // with "-1" fails the price check.
            decimal price = default;
            // Parsing is left to DriverSettlementWindow.TryParseAmount, and negative amounts are
            // refused. The first bad row stops the save before anything is sent.
            if (priceText.Length > 0 && (!DriverSettlementWindow.TryParseAmount(priceText, out price) || price < 0m))
            {
                ShowError(CustomerCardText.T($"The price of “{name}” is not valid.", $"Der Aufpreis von „{name}“ ist ungültig.", $"سعر «{name}» غير صحيح."));
                return;
            }
            // A row with a price but no name is refused; a row with a name and no price is
            // accepted as free.
            if (name.Length == 0)
            {
                ShowError(CustomerCardText.T("An option with a price has no name.",
                    "Eine Auswahl mit Aufpreis hat keinen Namen.",
                    "يوجد خيار له سعر بدون اسم."));
                return;
            }
            group.Options.Add(new AddOnOption
            {
                Id = row.Tag is Guid optionId ? optionId : Guid.Empty,
                Name = name,
                Price = price
            });
        }

        try
        {
            // Messages from exceptions thrown here are mapped to text by ErrorText in the catch
            // below.
            var saved = await _service.SaveGroupAsync(_restaurantId, group);
            await ReloadAsync();
            // Re-selected by the saved Id in the freshly loaded list, so the card shows the stored
            // copy. If that Id is not in the list, Edit(null) blanks the card.
            Edit(_groups.FirstOrDefault(g => g.Id == saved.Id));
            // The success text is set after Edit, because Edit clears _message.
            _message.Foreground = CustomerCardText.Brush("#2F7A4A");
            _message.Text = CustomerCardText.T($"✓ “{saved.Name}” saved. Tick it for a product in the menu, or assign it to a category below.",
                $"✓ „{saved.Name}“ gespeichert. Jetzt beim Produkt ankreuzen oder unten einer Kategorie zuweisen.",
                $"✓ تم حفظ «{saved.Name}». ضع إشارة عليها عند المنتج، أو أضفها لتصنيف كامل من الأسفل.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these two exception types are handled. Access denied is shown with the
            // Common_AccessDenied resource text, and anything else goes through ErrorText.
            ShowError(ex is UnauthorizedAccessException ? L("Common_AccessDenied") : ErrorText(ex.Message));
        }
    }

    private async Task DeleteAsync()
    {
        // A group that has not been saved has nothing to delete.
        if (_editing is null) return;
        var question = CustomerCardText.T($"Delete the group “{_editing.Name}”? It is removed from all products. Orders already taken keep their text.",
            $"Gruppe „{_editing.Name}“ löschen? Sie wird von allen Produkten entfernt. Bereits erfasste Bestellungen behalten ihren Text.",
            $"حذف المجموعة «{_editing.Name}»؟ ستُزال من كل المنتجات. الطلبات المسجّلة سابقاً تحتفظ بنصّها.");
        // No is the default result, so pressing Enter on the question does not delete.
        var answer = MessageBox.Show(this, question,
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;
        try
        {
            await _service.DeleteGroupAsync(_restaurantId, _editing.Id);
            await ReloadAsync();
            // After deleting, the first remaining group opens, or a blank card appears if none are
            // left.
            Edit(_groups.FirstOrDefault());
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ShowError(ex is UnauthorizedAccessException ? L("Common_AccessDenied") : ErrorText(ex.Message));
        }
    }

    private async Task AssignAsync()
    {
        if (_editing is null) return;
        // The category Id comes from the item's Tag. Without a selection the Tag is not a Guid and
        // the method returns silently.
        var category = (_category.SelectedItem as ComboBoxItem)?.Tag;
        if (category is not Guid id) return;
        try
        {
            // The returned count picks the message: 0 gives the "already have this group" text,
            // while 4 gives "Added to 4 products".
            var added = await _service.AddGroupToCategoryAsync(_restaurantId, id, _editing.Id);
            // The category's display name is taken from the selected item's content, for use in
            // the message only.
            var name = ((_category.SelectedItem as ComboBoxItem)?.Content);
            _message.Foreground = CustomerCardText.Brush("#2F7A4A");
            _message.Text = added == 0
                ? CustomerCardText.T($"All products of “{name}” already have this group.",
                    $"Alle Produkte von „{name}“ haben diese Gruppe bereits.",
                    $"كل منتجات «{name}» لديها هذه المجموعة مسبقاً.")
                : CustomerCardText.T($"✓ Added to {added} products of “{name}”.",
                    $"✓ {added} Produkten von „{name}“ zugewiesen.",
                    $"✓ أُضيفت إلى {added} منتجات في «{name}».");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ShowError(ex is UnauthorizedAccessException ? L("Common_AccessDenied") : ErrorText(ex.Message));
        }
    }

    /// Known backend messages are translated here; anything else goes
    /// through the menu text lookup.
    private static string ErrorText(string message) => message switch
    {
        "The group needs a name." => CustomerCardText.T(message, "Die Gruppe braucht einen Namen.", "المجموعة تحتاج اسماً."),
        "The group needs at least one option." => CustomerCardText.T(message, "Die Gruppe braucht mindestens eine Auswahl.", "المجموعة تحتاج خياراً واحداً على الأقل."),
        "Two options have the same name." => CustomerCardText.T(message, "Zwei Auswahlen haben denselben Namen.", "يوجد خياران بنفس الاسم."),
        "An option price is not valid." => CustomerCardText.T(message, "Ein Aufpreis ist ungültig.", "أحد الأسعار غير صحيح."),
        _ => MenuText.T(message)
    };

    /// <summary>
    /// Sets red text; the next success message sets its own green foreground.
    /// </summary>
    private void ShowError(string text)
    {
        _message.Foreground = CustomerCardText.Brush("#B0412F");
        _message.Text = text;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        FontSize = 14,
        Foreground = CustomerCardText.Brush("#4D453D"),
        Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// Looks the key up among the application resources and falls back to the key itself, so a
    /// missing resource shows the raw key.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// The height, padding and font size are set as local values, so they stay in effect over
    /// whatever style is applied after them.
    /// </summary>
    private Button Button(string text)
    {
        var button = new Button
        {
            Content = text,
            Height = 42,
            MinWidth = 120,
            Padding = new Thickness(16, 0, 16, 0),
            FontSize = 14.5
        };
        if (TryFindResource("ModernButton") is Style buttonStyle) button.Style = buttonStyle;
        return button;
    }

    /// <summary>
    /// Builds on Button, so the ModernButton style is already applied. It is replaced with
    /// ModernPrimaryButton only when that resource is found.
    /// </summary>
    private Button PrimaryButton(string text)
    {
        var button = Button(text);
        if (TryFindResource("ModernPrimaryButton") is Style style) button.Style = style;
        return button;
    }
}
