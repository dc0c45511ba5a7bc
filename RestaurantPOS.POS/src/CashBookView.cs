/*
 * Builds the till's cash book page in code: a form that books a cash movement of a chosen kind
 * with an amount and a reason, a day bar, three daily totals and the list of that day's entries.
 * The constructor takes both services from the DI container, and the Loaded handler picks the
 * first restaurant and loads today. Booking, reversing and moving between days all end in
 * LoadAsync, which rebuilds the totals and rows for the current _day. The shared state is
 * _restaurantId, _day and _kind; _saving blocks a second booking while one is in flight, and
 * _loadVersion lets only the newest load fill the list. Labels and messages pass English, German
 * and Arabic wording to CustomerCardText.T.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public sealed partial class CashBookView : UserControl
{
    // The till's own book (Kassenbuch): cash put into or taken out of the till that is not a sale.
    private static readonly CashBookKind[] Kinds =
    [
        CashBookKind.Expense,
        CashBookKind.OwnerIn,
        CashBookKind.OwnerOut,
        CashBookKind.OutgoingPayment,
        CashBookKind.Deposit,
        CashBookKind.Tips,
        CashBookKind.Wage
    ];

    /// <summary>
    /// _book does the booking, the reversal and the daily lookup; _restaurants is only used to find
    /// the restaurant to work on.
    /// </summary>
    private readonly ICashBookService _book;
    private readonly IRestaurantService _restaurants;

    /// <summary>
    /// Guid.Empty until the Loaded handler finds a restaurant; while it stays empty, LoadAsync
    /// clears the list and fetches nothing.
    /// </summary>
    private Guid _restaurantId;
    /// <summary>
    /// The day whose entries are listed; the day bar moves it one day at a time, and a booking
    /// resets it to today.
    /// </summary>
    private DateOnly _day = DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// The kind the next booking uses; Expense is preselected and only the chip clicks in ShowKinds
    /// change it.
    /// </summary>
    private CashBookKind _kind = CashBookKind.Expense;

    /// <summary>
    /// Shows DayName(_day) and is rewritten on every load.
    /// </summary>
    private readonly TextBlock _dayText = new()
    {
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        MinWidth = 260,
        TextAlignment = TextAlignment.Center,
        Foreground = CustomerCardText.Brush("#2A241F")
    };
    /// <summary>
    /// Holds the kind chips; ShowKinds clears and refills it on every selection.
    /// </summary>
    private readonly WrapPanel _kinds = new();
    private readonly TextBlock _kindHint = new()
    {
        FontSize = 13,
        Foreground = CustomerCardText.Brush("#6E645A"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0)
    };
    /// <summary>
    /// Stays left-to-right even when the page mirrors for Arabic, so typed digits and separators
    /// keep their order.
    /// </summary>
    private readonly TextBox _amount = new()
    {
        Height = 42,
        FontSize = 20,
        Width = 180,
        FlowDirection = FlowDirection.LeftToRight,
        VerticalContentAlignment = VerticalAlignment.Center
    };
    private readonly TextBox _reason = new()
    {
        Height = 42,
        FontSize = 15,
        VerticalContentAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// One line for both success and error feedback: ShowError turns it red, the success paths turn
    /// it green, and SaveAsync clears it before validating.
    /// </summary>
    private readonly TextBlock _message = new()
    {
        FontSize = 14,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };
    /// <summary>
    /// Rebuilt by LoadAsync as either an empty-day note or a header followed by one row per entry.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// The three total fields are filled by LoadAsync and placed on screen once, by BuildTotals.
    /// </summary>
    private readonly TextBlock _totalIn = new()
    {
        FontSize = 20,
        FontWeight = FontWeights.Bold,
        Foreground = CustomerCardText.Brush("#2F7A4A")
    };
    private readonly TextBlock _totalOut = new()
    {
        FontSize = 20,
        FontWeight = FontWeights.Bold,
        Foreground = CustomerCardText.Brush("#B0412F")
    };
    private readonly TextBlock _totalNet = new()
    {
        FontSize = 20,
        FontWeight = FontWeights.Bold,
        Foreground = CustomerCardText.Brush("#2A241F")
    };
    /// <summary>
    /// Set by BuildDayBar; LoadAsync disables it on today, so the bar never moves into a future
    /// day.
    /// </summary>
    private Button? _next;
    /// <summary>
    /// True while a booking is being sent, so a second click or Enter press during the await
    /// returns at once.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load whose captured number no longer matches
    /// when its query returns leaves the list alone.
    /// </summary>
    private int _loadVersion;

    public CashBookView(IServiceProvider serviceProvider)
    {
        // GetRequiredService throws when a service is not registered, so the view cannot be built
        // without both.
        _book = serviceProvider.GetRequiredService<ICashBookService>();
        _restaurants = serviceProvider.GetRequiredService<IRestaurantService>();

        Background = CustomerCardText.Brush("#EDE5D8");

        // The page mirrors in Arabic too.
        CustomerCardText.Directions(this);

        // Everything sits in one column of at most 1100 units that scrolls vertically when it is
        // taller than the view.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 26), MaxWidth = 1100 };
        scroll.Content = panel;
        Content = scroll;

        panel.Children.Add(new TextBlock
        {
            Text = KindTitle(),
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = CustomerCardText.Brush("#2A241F")
        });
        panel.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T(
                "Cash put into or taken out of the till that is not a sale. Every entry gets a number and cannot be changed or deleted; a mistake is cancelled with a reversal.",
                "Bargeld, das ohne Verkauf in die Kasse kommt oder sie verlässt. Jede Buchung erhält eine fortlaufende Nummer und kann nicht geändert oder gelöscht werden; ein Fehler wird storniert.",
                "النقود التي تدخل الصندوق أو تخرج منه بدون بيع. كل قيد يأخذ رقماً متسلسلاً ولا يمكن تعديله أو حذفه؛ الخطأ يُلغى بقيد عكسي (إلغاء)."),
            Foreground = CustomerCardText.Brush("#6E645A"),
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 16),
            TextWrapping = TextWrapping.Wrap
        });

        // The order here is the on-screen order: form, day bar, totals, then the entry list;
        // BuildDayBar sets _next before Loaded starts the first LoadAsync.
        panel.Children.Add(BuildForm());
        panel.Children.Add(BuildDayBar());
        panel.Children.Add(BuildTotals());

        var list = new Border
        {
            Background = CustomerCardText.Brush("#FBF8F3"),
            BorderBrush = CustomerCardText.Brush("#CFC3B1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Margin = new Thickness(0, 12, 0, 0),
            Child = _list
        };
        panel.Children.Add(list);

        // Loaded can fire again when the control re-enters the visual tree. The restaurant is
        // looked up only while _restaurantId is still empty, but the day is reloaded every time.
        // If there is no restaurant, the id stays Guid.Empty and LoadAsync returns after clearing
        // the list.
        Loaded += async (_, _) =>
        {
            if (_restaurantId == Guid.Empty)
            {
                var restaurant = (await _restaurants.GetAllAsync()).FirstOrDefault();
                _restaurantId = restaurant?.Id ?? Guid.Empty;
            }

            await LoadAsync();
            _amount.Focus();
        };
    }

    private static string KindTitle() => CustomerCardText.T("Cash Book", "Kassenbuch", "دفتر الصندوق");

    /// <summary>
    /// Builds the booking card: kind chips with their hint, the amount with the active currency
    /// code, the required reason, the Book button and the message line. Both the button and Enter
    /// in the reason box call SaveAsync.
    /// </summary>
    private FrameworkElement BuildForm()
    {
        var card = new Border
        {
            Background = CustomerCardText.Brush("#FBF8F3"),
            BorderBrush = CustomerCardText.Brush("#CFC3B1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 18)
        };

        var stack = new StackPanel();
        card.Child = stack;

        stack.Children.Add(Label(CustomerCardText.T("New entry", "Neue Buchung", "قيد جديد"), 17));

        stack.Children.Add(_kinds);
        stack.Children.Add(_kindHint);
        // Called here so the chips exist inside the card from the start; it also sets the hint for
        // the preselected kind.
        ShowKinds();

        var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };

        var amountBox = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        amountBox.Children.Add(Label(CustomerCardText.T("Amount", "Betrag", "المبلغ")));
        var amountLine = new StackPanel { Orientation = Orientation.Horizontal };
        amountLine.Children.Add(_amount);
        // The currency code is read once, when the card is built, and is not updated afterwards.
        amountLine.Children.Add(new TextBlock
        {
            Text = CurrencyInfo.ActiveCode,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
            Foreground = CustomerCardText.Brush("#4D453D")
        });
        amountBox.Children.Add(amountLine);
        row.Children.Add(amountBox);

        var reasonBox = new StackPanel { Width = 520 };
        reasonBox.Children.Add(Label(CustomerCardText.T("Reason (required)", "Grund / Beleg (Pflicht)", "السبب (إلزامي)")));
        reasonBox.Children.Add(_reason);
        row.Children.Add(reasonBox);

        stack.Children.Add(row);

        var save = new Button
        {
            Content = CustomerCardText.T("Book entry", "Buchen", "تسجيل القيد"),
            Height = 44,
            MinWidth = 170,
            Padding = new Thickness(18, 0, 18, 0),
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The shared styles are optional: if a resource is not found, the control keeps the
        // default look.
        if (TryFindResource("ModernPrimaryButton") is Style primary)
        {
            save.Style = primary;
        }

        // Fixed automation ids let UI automation find the save button and the two input fields.
        AutomationProperties.SetAutomationId(save, "CashBookSave");
        save.Click += async (_, _) => await SaveAsync();
        stack.Children.Add(save);

        stack.Children.Add(_message);

        if (TryFindResource("ModernTextBox") is Style field)
        {
            _amount.Style = field;
            _reason.Style = field;
        }

        AutomationProperties.SetAutomationId(_amount, "CashBookAmount");
        AutomationProperties.SetAutomationId(_reason, "CashBookReason");

        // Enter in the reason box books the entry, and Handled stops the key from going further;
        // Enter in the amount box does nothing special.
        _reason.KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                await SaveAsync();
            }
        };

        return card;
    }

    /// <summary>
    /// Rebuilds every chip so the selected one gets the filled colour: green for an incoming kind,
    /// brown-red for an outgoing one, light for all others. Each click handler captures its own
    /// loop variable, sets _kind, rebuilds the chips and hint, and returns focus to the amount box.
    /// </summary>
    private void ShowKinds()
    {
        _kinds.Children.Clear();
        foreach (var kind in Kinds)
        {
            var selected = kind == _kind;
            var incoming = CashBookKinds.IsIncoming(kind);
            var button = new Button
            {
                Content = (incoming ? "+ " : "− ") + KindName(kind),
                FontSize = 14.5,
                Height = 40,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 6, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = CustomerCardText.Brush(selected ? (incoming ? "#2F7A4A" : "#9A4A2C") : "#F3ECE1"),
                Foreground = CustomerCardText.Brush(selected ? "#FFFFFF" : "#2A241F"),
                BorderBrush = CustomerCardText.Brush(selected ? (incoming ? "#2F7A4A" : "#9A4A2C") : "#CFC3B1"),
                BorderThickness = new Thickness(1),
                Template = ChipTemplate()
            };

            // "+"/"−" marks incoming vs outgoing; each chip also carries an AutomationId and its
            // selected state for UI automation clients.
            AutomationProperties.SetAutomationId(button, "CashBookKind_" + kind);
            AutomationProperties.SetItemStatus(button, selected ? "selected" : "");

            button.Click += (_, _) =>
            {
                _kind = kind;
                ShowKinds();
                _amount.Focus();
            };
            _kinds.Children.Add(button);
        }

        // The hint follows the selected kind; KindHint returns an empty string for a kind it does
        // not list.
        _kindHint.Text = KindHint(_kind);
    }

    // A flat, rounded template, so the chip shows its own background and border instead of the
    // default button look.
    private static ControlTemplate ChipTemplate()
    {
        // RelativeSource TemplatedParent is the code form of a TemplateBinding: the Border draws
        // the Background, BorderBrush, BorderThickness and Padding that ShowKinds sets on the
        // button. The template has no triggers, so chips have no hover or pressed look of their
        // own.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        border.AppendChild(presenter);

        // ShowKinds calls this for each chip, so every chip gets a new template object.
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>
    /// Maps a kind to its localized chip label; a kind not listed falls back to its enum name, so
    /// it still shows text.
    /// </summary>
    internal static string KindName(CashBookKind kind)
    {
        // Local shorthand that keeps each switch arm short.
        static string T(string en, string de, string ar) => CustomerCardText.T(en, de, ar);

        return kind switch
        {
            CashBookKind.OwnerIn => T("Owner puts money in", "Privateinlage", "إيداع من المالك"),
            CashBookKind.Deposit => T("Other cash in", "Einzahlung", "إيداع آخر"),
            CashBookKind.Expense => T("Expense / payout", "Ausgabe (Auszahlung)", "مصروف (صرف)"),
            CashBookKind.OwnerOut => T("Owner takes money out", "Privatentnahme", "سحب للمالك"),
            CashBookKind.OutgoingPayment => T("To bank / safe", "Geldtransit (Bank/Tresor)", "إلى البنك أو الخزنة"),
            CashBookKind.Tips => T("Tips paid to staff", "Trinkgeld an Mitarbeiter", "بقشيش للموظفين"),
            CashBookKind.Wage => T("Wage paid in cash", "Lohnzahlung (bar)", "راتب نقدي"),
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// Example text shown under the chips for the selected kind.
    /// </summary>
    private static string KindHint(CashBookKind kind)
    {
        static string T(string en, string de, string ar) => CustomerCardText.T(en, de, ar);

        return kind switch
        {
            CashBookKind.OwnerIn => T(
                "E.g. change money the owner puts into the till in the morning.",
                "Z. B. Wechselgeld, das der Inhaber morgens in die Kasse legt.",
                "مثلاً: فكّة يضعها المالك في الصندوق صباحاً."),
            CashBookKind.Deposit => T(
                "Cash coming in that is neither a sale nor from the owner, e.g. money back from the bank.",
                "Bareingang, der weder Verkauf noch Privateinlage ist, z. B. Geld zurück von der Bank.",
                "نقود تدخل وليست بيعاً ولا من المالك، مثلاً مبلغ راجع من البنك."),
            CashBookKind.Expense => T(
                "A business purchase paid from the till, e.g. bread, vegetables, a repair. Keep the receipt.",
                "Betriebliche Ausgabe aus der Kasse, z. B. Brötchen, Gemüse, Reparatur. Beleg aufbewahren.",
                "مصروف للمطعم من الصندوق، مثلاً خبز، خضار، تصليح. احتفظ بالفاتورة."),
            CashBookKind.OwnerOut => T(
                "Money the owner takes for private use.",
                "Geld, das der Inhaber für private Zwecke entnimmt.",
                "مبلغ يأخذه المالك لاستعماله الشخصي."),
            CashBookKind.OutgoingPayment => T(
                "Cash taken to the bank or the safe: it leaves the till but stays the restaurant's money.",
                "Bargeld zur Bank oder in den Tresor: verlässt die Kasse, bleibt aber Geld des Betriebs.",
                "نقود تُنقل إلى البنك أو الخزنة: تخرج من الصندوق لكنها تبقى مال المطعم."),
            CashBookKind.Tips => T(
                "Tips paid out of the till to employees.",
                "Trinkgeld, das aus der Kasse an Mitarbeiter ausgezahlt wird.",
                "بقشيش يُدفع من الصندوق للموظفين."),
            CashBookKind.Wage => T(
                "A wage or advance paid in cash from the till.",
                "Lohn oder Vorschuss, bar aus der Kasse bezahlt.",
                "راتب أو سلفة تُدفع نقداً من الصندوق."),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Validates in three steps, each stopping at the first error with a message and focus on the
    /// field at fault: an amount above zero, no more decimals than the currency allows, and a
    /// reason that is not blank. _saving is set only after that, so the guard covers the awaited
    /// service calls.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving)
        {
            return;
        }

        _message.Text = string.Empty;

        // Zero, negative amounts and text that TryParseAmount cannot read are all refused; the
        // direction of the movement comes from the chosen kind, not from a sign.
        if (!DriverSettlementWindow.TryParseAmount(_amount.Text, out var amount) || amount <= 0)
        {
            ShowError(CustomerCardText.T("Please enter an amount greater than zero.",
                "Bitte einen Betrag größer als null eingeben.",
                "يرجى إدخال مبلغ أكبر من صفر."));
            _amount.Focus();
            return;
        }

        // No more decimal places than the active currency has: a currency with no cents may
        // enter whole amounts only.
        var decimals = CurrencyInfo.Decimals(CurrencyInfo.ActiveCode);
        // Rounding to the currency's decimals leaves a valid amount unchanged. With 2 decimals,
        // 12.50 passes, while 12.345 rounds to 12.34 and is refused; with 0 decimals, 12.5 rounds
        // to 12 and is refused.
        if (decimal.Round(amount, decimals) != amount)
        {
            ShowError(decimals == 0
                ? CustomerCardText.T(
                    CurrencyInfo.ActiveCode + " has no cents: please enter a whole amount.",
                    CurrencyInfo.ActiveCode + " hat keine Nachkommastellen: bitte einen ganzen Betrag eingeben.",
                    "عملة " + CurrencyInfo.ActiveCode + " بدون كسور: أدخل مبلغاً صحيحاً.")
                : CustomerCardText.T("At most 2 decimal places.", "Höchstens 2 Nachkommastellen.", "منزلتان عشريتان كحد أقصى."));
            _amount.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(_reason.Text))
        {
            ShowError(CustomerCardText.T("Please write the reason (e.g. what was bought).",
                "Bitte den Grund angeben (z. B. was gekauft wurde).",
                "يرجى كتابة السبب (مثلاً ماذا اشتريت)."));
            _reason.Focus();
            return;
        }

        _saving = true;
        try
        {
            // The reason is passed as typed, untrimmed; the returned entry carries the running
            // number that the success message shows.
            var entry = await _book.AddAsync(_restaurantId, _kind, amount, _reason.Text);

            // The form is cleared and the list is reloaded for today; the selected kind stays as
            // it was for the next booking.
            _amount.Clear();
            _reason.Clear();
            _day = DateOnly.FromDateTime(DateTime.Now);

            await LoadAsync();
            _message.Foreground = CustomerCardText.Brush("#2F7A4A");
            _message.Text = CustomerCardText.T(
                $"✓ Entry no. {entry.Number} booked.",
                $"✓ Buchung Nr. {entry.Number} gespeichert.",
                $"✓ تم تسجيل القيد رقم {entry.Number}.");
            _amount.Focus();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these two exception types are shown to the user: access denied as the localized
            // resource text, and an invalid operation with the service's own message. Any other
            // exception is not caught here.
            ShowError(ex is UnauthorizedAccessException ? L("Common_AccessDenied") : ex.Message);
        }
        finally
        {
            // Reset even when booking fails, so the user can correct the input and try again.
            _saving = false;
        }
    }

    /// <summary>
    /// Writes the text in red on the message line; the next SaveAsync clears it.
    /// </summary>
    private void ShowError(string text)
    {
        _message.Foreground = CustomerCardText.Brush("#B0412F");
        _message.Text = text;
    }

    /// <summary>
    /// Previous always steps back one day. Next steps forward and is disabled by LoadAsync once the
    /// view reaches today. Today jumps straight back. Each click reloads at once, and _loadVersion
    /// sorts out rapid clicks.
    /// </summary>
    private FrameworkElement BuildDayBar()
    {
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };

        var previous = SmallButton("‹", CustomerCardText.T("Previous day", "Vorheriger Tag", "اليوم السابق"));
        previous.Click += async (_, _) =>
        {
            _day = _day.AddDays(-1);
            await LoadAsync();
        };

        _next = SmallButton("›", CustomerCardText.T("Next day", "Nächster Tag", "اليوم التالي"));
        _next.Click += async (_, _) =>
        {
            _day = _day.AddDays(1);
            await LoadAsync();
        };

        var today = Button(CustomerCardText.T("Today", "Heute", "اليوم"));
        today.Margin = new Thickness(12, 0, 0, 0);
        today.Click += async (_, _) =>
        {
            _day = DateOnly.FromDateTime(DateTime.Now);
            await LoadAsync();
        };

        bar.Children.Add(previous);
        bar.Children.Add(_dayText);
        bar.Children.Add(_next);
        bar.Children.Add(today);
        return bar;
    }

    private FrameworkElement BuildTotals()
    {
        // Three equal columns: money put in, money taken out, and the net effect with its sign.
        var grid = new UniformGrid { Columns = 3 };
        grid.Children.Add(Total(CustomerCardText.T("Put in", "Einlagen", "مُودع"), _totalIn));
        grid.Children.Add(Total(CustomerCardText.T("Taken out", "Entnahmen / Ausgaben", "مسحوب ومصروف"), _totalOut));
        grid.Children.Add(Total(CustomerCardText.T("Effect on the till", "Saldo Kasse", "أثره على الصندوق"), _totalNet));
        return grid;
    }

    /// <summary>
    /// Wraps a caption and one of the total fields in a card; a TextBlock can have only one parent,
    /// so each field goes through here once.
    /// </summary>
    private static FrameworkElement Total(string title, TextBlock value)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = CustomerCardText.Brush("#6E645A") });
        panel.Children.Add(value);
        return new Border
        {
            Background = CustomerCardText.Brush("#FBF8F3"),
            BorderBrush = CustomerCardText.Brush("#CFC3B1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 10, 0),
            Child = panel
        };
    }

    private async Task LoadAsync()
    {
        // Updates the day caption and the Next button before anything is fetched, so they change
        // even when no restaurant is set. It then clears the list, queries the local day's entries
        // and, if this is still the newest load, fills the totals and rows.
        var version = ++_loadVersion;
        var today = DateOnly.FromDateTime(DateTime.Now);
        _dayText.Text = DayName(_day);
        if (_next is not null)
        {
            // Next is enabled only for days before today, so the bar never moves _day past today.
            _next.IsEnabled = _day < today;
        }

        _list.Children.Clear();
        if (_restaurantId == Guid.Empty)
        {
            return;
        }

        // The local day runs from local midnight to the next local midnight, converted to UTC for
        // the query; on a daylight-saving change day the span is 23 or 25 hours.
        var from = _day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var to = _day.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();

        IReadOnlyList<CashBookEntry> entries;
        try
        {
            entries = await _book.GetAsync(_restaurantId, from, to);
        }
        catch (UnauthorizedAccessException)
        {
            ShowError(L("Common_AccessDenied"));
            return;
        }

        // A newer load has started meanwhile; only the newest one fills the list.
        if (version != _loadVersion)
        {
            return;
        }

        // SignedAmount is each entry's effect on the till.
        var put = entries.Where(e => CashBookKinds.IsIncoming(e.Kind)).Sum(e => e.SignedAmount);
        var takenOut = -entries.Where(e => !CashBookKinds.IsIncoming(e.Kind)).Sum(e => e.SignedAmount);

        _totalIn.Text = CustomerCardText.Money(put);
        _totalOut.Text = CustomerCardText.Money(takenOut);
        // Only the net total goes through Signed; the other two show as plain amounts.
        _totalNet.Text = Signed(put - takenOut);

        // An empty day still shows totals above the note, all of them zero.
        if (entries.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = CustomerCardText.T("No entries on this day.", "Keine Buchungen an diesem Tag.", "لا توجد قيود في هذا اليوم."),
                FontSize = 15,
                Foreground = CustomerCardText.Brush("#6E645A"),
                Margin = new Thickness(12, 14, 12, 14)
            });
            return;
        }

        _list.Children.Add(HeaderRow());

        // For each reversed entry the number of the reversal that cancels it, and every entry by id.
        var reversedBy = entries.Where(e => e.ReversalOfId.HasValue)
            .ToDictionary(e => e.ReversalOfId!.Value, e => e.Number);
        // Both maps go to EntryRow together with each row's position.
        var byId = entries.ToDictionary(e => e.Id);

        // Zero-based position in the shown order, counted up once per row.
        var index = 0;

        // Newest first, by the running number.
        foreach (var entry in entries.OrderByDescending(e => e.Number))
        {
            _list.Children.Add(EntryRow(entry, reversedBy, byId, index++));
        }
    }

    // The seven columns shared by the header and the entry rows.
    private static Grid Columns()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        // Only the reason column stretches, with a minimum of 160 units; the other six are fixed
        // widths, so the header and rows line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        return grid;
    }

    /// <summary>
    /// Header for the seven columns. The last title is empty, and index 5, the amount column, has
    /// its title right-aligned.
    /// </summary>
    private static FrameworkElement HeaderRow()
    {
        var grid = Columns();
        string[] titles =
        [
            CustomerCardText.T("No.", "Nr.", "رقم"),
            CustomerCardText.T("Time", "Zeit", "الوقت"),
            CustomerCardText.T("Type", "Art", "النوع"),
            CustomerCardText.T("Reason", "Grund", "السبب"),
            CustomerCardText.T("Employee", "Mitarbeiter", "الموظف"),
            CustomerCardText.T("Amount", "Betrag", "المبلغ"),
            string.Empty
        ];
        for (var i = 0; i < titles.Length; i++)
        {
            var cell = new TextBlock
            {
                Text = titles[i],
                FontWeight = FontWeights.SemiBold,
                Foreground = CustomerCardText.Brush("#6E645A"),
                FontSize = 13,
                Margin = new Thickness(8, 6, 8, 6)
            };
            if (i == 5)
            {
                cell.TextAlignment = TextAlignment.Right;
            }

            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }

        return new Border
        {
            BorderBrush = CustomerCardText.Brush("#CFC3B1"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
    }

    /// <summary>
    /// Adds one text cell to a row grid in the given column. Weight defaults to normal, wrapping is
    /// off unless asked for, and an automation id is set only when one is passed.
    /// </summary>
    private static void Add(Grid grid, int column, string text, string color, FontWeight? weight = null, string? id = null, bool wrap = false)
    {
        var cell = new TextBlock
        {
            Text = text,
            Foreground = CustomerCardText.Brush(color),
            FontWeight = weight ?? FontWeights.Normal,
            FontSize = 14.5,
            Margin = new Thickness(8, 6, 8, 6),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
        };

        if (id is not null)
        {
            AutomationProperties.SetAutomationId(cell, id);
        }

        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    private async Task ReverseAsync(CashBookEntry entry)
    {
        // The dialog is modal and owned by this view's window. Cancelling, or any result other
        // than true, books nothing.
        var dialog = new ReasonDialog(entry) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // After the reversal is booked the list is reloaded, and the message names both the
            // cancelled entry and the new reversal by number.
            var storno = await _book.ReverseAsync(_restaurantId, entry.Id, dialog.Reason);
            await LoadAsync();
            _message.Foreground = CustomerCardText.Brush("#2F7A4A");
            // In the Arabic text, a left-to-right mark before each # keeps the sign in front of
            // its number.
            _message.Text = CustomerCardText.T(
                $"✓ Entry #{entry.Number} cancelled by reversal #{storno.Number}.",
                $"✓ Buchung #{entry.Number} durch Storno #{storno.Number} storniert.",
                $"✓ أُلغي القيد \u200E#{entry.Number} بالقيد العكسي \u200E#{storno.Number}.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // Same handling as in SaveAsync; other exception types are not caught.
            ShowError(ex is UnauthorizedAccessException ? L("Common_AccessDenied") : ex.Message);
        }
    }

    private sealed partial class ReasonDialog : Window
    {
        private readonly TextBox _reason;
        private readonly TextBlock _error;

        /// <summary>
        /// Set only when Confirm_Click accepts a reason that is not blank, and trimmed; it stays
        /// null when the dialog is cancelled.
        /// </summary>
        public string? Reason { get; private set; }

        private void Confirm_Click(object s, RoutedEventArgs a)
        {
            // A blank or whitespace-only reason keeps the dialog open and shows an error.
            // Otherwise, setting DialogResult to true closes the dialog and makes ShowDialog
            // return true.
            if (string.IsNullOrWhiteSpace(_reason.Text))
            {
                _error.Text = CustomerCardText.T("Please write why the entry is cancelled.",
                    "Bitte angeben, warum storniert wird.", "يرجى كتابة سبب الإلغاء.");
                _reason.Focus();
                return;
            }

            Reason = _reason.Text.Trim();
            DialogResult = true;
        }

        private void Dialog_Loaded(object s, RoutedEventArgs a)
        {
            // Puts the cursor in the reason box as soon as the dialog appears.
            _reason.Focus();
        }
    }

    private static string Signed(decimal value)
    {
        // The net effect carries an explicit sign; the left-to-right mark keeps it in front of
        // the amount in Arabic as well.
        var sign = value < 0 ? "−" : value > 0 ? "+" : string.Empty;
        // Example: −12.5 becomes the mark, then the minus sign U+2212, then Money(12.5); zero gets
        // no sign at all.
        return "\u200E" + sign + CustomerCardText.Money(Math.Abs(value));
    }

    private async void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_restaurantId == Guid.Empty)
        {
            var restaurant = (await _restaurants.GetAllAsync()).FirstOrDefault();
            _restaurantId = restaurant?.Id ?? Guid.Empty;
        }

        await LoadAsync();
        _amount.Focus();
    }

    private Button Button(string text)
    {
        // A text button in the shared ModernButton style when that resource exists.
        var button = new Button { Content = text, Height = 40, MinWidth = 110, Padding = new Thickness(16, 0, 16, 0) };
        if (TryFindResource("ModernButton") is Style modern)
        {
            button.Style = modern;
        }

        return button;
    }

    private Button SmallButton(string text, string tip)
    {
        // A narrow button for the arrows. These values are set locally, so they override any the
        // style sets.
        var button = Button(text);
        button.MinWidth = 44;
        button.Width = 44;
        button.Padding = new Thickness(0);
        button.FontSize = 22;
        button.ToolTip = tip;
        return button;
    }

    private static TextBlock Label(string text, double size = 14) =>
        new()
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            FontSize = size,
            Foreground = CustomerCardText.Brush("#4D453D"),
            Margin = new Thickness(0, 0, 0, 6)
        };

    /// <summary>
    /// Looks up a localized string in the application resources; if the key is missing or not a
    /// string, the key itself is shown.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    private static string DayName(DateOnly day)
    {
        var language = Localization.LocalizationManager.CurrentLanguage;
        // The weekday name follows the UI language; any language other than Arabic or German falls
        // back to the en-GB culture.
        var culture = language switch
        {
            "ar" => DriverSettlementWindow.ArabicGregorian(),
            "de" => new System.Globalization.CultureInfo("de-DE"),
            _ => new System.Globalization.CultureInfo("en-GB")
        };

        var date = day.ToDateTime(TimeOnly.MinValue);
        // The date part uses the invariant culture with a fixed day.month.year pattern, so its
        // digits and order are the same in every language.
        var name = date.ToString("dddd", culture) + " " + date.ToString("dd.MM.yyyy",
            System.Globalization.CultureInfo.InvariantCulture);

        // Compared with the current local date on each call, so after midnight the Today and
        // Yesterday prefixes shift at the next load.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (day == today)
        {
            return CustomerCardText.T("Today, ", "Heute, ", "اليوم، ") + name;
        }

        if (day == today.AddDays(-1))
        {
            return CustomerCardText.T("Yesterday, ", "Gestern, ", "أمس، ") + name;
        }

        return name;
    }
}
