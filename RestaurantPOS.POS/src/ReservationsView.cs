using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The Reservations tile: the bookings of one day; create or edit one, seat the guests, cancel it
/// or mark a no-show, and e-mail the guest the confirmation.
/// </summary>
public sealed class ReservationsView : UserControl
{
    private readonly IRestaurantService _restaurants;
    private readonly IReservationService _reservations;
    private readonly ITableService _tables;
    private readonly IReservationNotificationService _notifications;
    private Restaurant? _restaurant;

    private readonly DatePicker _day = new() { SelectedDate = DateTime.Today, Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ListBox _list = new() { MinHeight = 360, FontSize = 14 };
    private readonly ComboBox _table = new() { Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _name = Field();
    private readonly TextBox _phone = Field();
    private readonly TextBox _email = Field();
    private readonly TextBox _guests = Field("2");
    private readonly TextBox _time = Field("19:00");
    private readonly TextBox _duration = Field("90");
    private readonly TextBox _notes = Field();
    private readonly TextBox _preOrder = Field();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 8, 0, 0) };

    public ReservationsView(IServiceProvider serviceProvider)
    {
        _restaurants = serviceProvider.GetRequiredService<IRestaurantService>();
        _reservations = serviceProvider.GetRequiredService<IReservationService>();
        _tables = serviceProvider.GetRequiredService<ITableService>();
        _notifications = serviceProvider.GetRequiredService<IReservationNotificationService>();
        CustomerCardText.Directions(this);

        // The date change goes through RunAsync with a no-op action, so the reload disables the
        // view and shows errors like any other action.
        _day.SelectedDateChanged += async (_, _) => await RunAsync(() => Task.CompletedTask);
        _list.SelectionChanged += (_, _) => ShowSelected();

        var grid = new Grid { Margin = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Add(grid, 0, DayColumn());
        Add(grid, 2, FormColumn());
        Content = grid;

        Loaded += async (_, _) =>
        {
            try
            {
                // Only the first restaurant returned is used. Without one, the view stays empty
                // and every action does nothing.
                _restaurant = (await _restaurants.GetAllAsync()).FirstOrDefault();
                if (_restaurant is null) return;
                // Each table item's Tag holds the table Id. The list and the form look tables up
                // by it, so the tables are filled in before the first reload.
                foreach (var table in (await _tables.GetByRestaurantIdAsync(_restaurant.Id)).OrderBy(t => t.TableNumber))
                    _table.Items.Add(new ComboBoxItem { Content = T("Table ", "Tisch ", "طاولة ") + table.TableNumber, Tag = table.Id });
                await ReloadAsync();
            }
            catch (Exception ex) { ShowError(ex); }
        };
    }

    private UIElement DayColumn()
    {
        var panel = new StackPanel();
        panel.Children.Add(Heading(T("Reservations", "Reservierungen", "الحجوزات")));
        panel.Children.Add(_day);
        panel.Children.Add(_list);

        var buttons = new WrapPanel();
        buttons.Children.Add(Action(T("Seat", "Platziert", "تم الجلوس"), "ModernButton", async r =>
        {
            await _reservations.UpdateAsync(With(r, ReservationStatus.Seated));
            return T("The guests are seated.", "Die Gäste sind platziert.", "تم إجلاس الضيوف.");
        }));
        buttons.Children.Add(Action(T("No-show", "Nicht erschienen", "لم يحضر"), "ModernButton", async r =>
        {
            await _reservations.UpdateAsync(With(r, ReservationStatus.NoShow));
            return T("Marked as no-show.", "Als nicht erschienen markiert.", "تم التعليم بعدم الحضور.");
        }));
        buttons.Children.Add(Action(T("Cancel booking", "Stornieren", "إلغاء الحجز"), "ModernButton", async r =>
        {
            await _reservations.CancelAsync(r.Id);
            return T("The reservation was cancelled.", "Die Reservierung wurde storniert.", "تم إلغاء الحجز.");
        }));
        buttons.Children.Add(Action(T("Send confirmation", "Bestätigung senden", "إرسال التأكيد"), "ModernButton", async r =>
        {
            // The booking is marked as sent only after the e-mail succeeded. _restaurant is
            // non-null here because Action returns early without it.
            var result = await _notifications.SendConfirmationAsync(r, _restaurant!);
            if (!result.Succeeded)
                return T("The e-mail was not sent: ", "Die E-Mail wurde nicht gesendet: ", "لم يُرسل البريد: ") + result.ErrorMessage;
            await _reservations.MarkConfirmationSentAsync(r.Id, DateTime.UtcNow);
            return T("The confirmation was sent.", "Die Bestätigung wurde gesendet.", "تم إرسال التأكيد.");
        }));
        panel.Children.Add(buttons);
        panel.Children.Add(_message);
        return panel;
    }

    private UIElement FormColumn()
    {
        var panel = new StackPanel();
        panel.Children.Add(Heading(T("Booking", "Buchung", "الحجز")));
        panel.Children.Add(Label(T("Table", "Tisch", "الطاولة")));
        panel.Children.Add(_table);
        panel.Children.Add(Label(T("Name", "Name", "الاسم")));
        panel.Children.Add(_name);
        panel.Children.Add(Label(T("Phone", "Telefon", "الهاتف")));
        panel.Children.Add(_phone);
        panel.Children.Add(Label(T("E-mail", "E-Mail", "البريد الإلكتروني")));
        panel.Children.Add(_email);
        panel.Children.Add(Label(T("Guests", "Gäste", "الضيوف")));
        panel.Children.Add(_guests);
        panel.Children.Add(Label(T("Time (HH:mm) on the chosen day", "Uhrzeit (HH:mm) am gewählten Tag", "الوقت (HH:mm) في اليوم المختار")));
        panel.Children.Add(_time);
        panel.Children.Add(Label(T("Duration (minutes)", "Dauer (Minuten)", "المدة (دقائق)")));
        panel.Children.Add(_duration);
        panel.Children.Add(Label(T("Notes", "Notizen", "ملاحظات")));
        panel.Children.Add(_notes);
        panel.Children.Add(Label(T("Pre-order", "Vorbestellung", "طلب مسبق")));
        panel.Children.Add(_preOrder);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var clear = Styled(new Button { Content = T("New", "Neu", "جديد") }, "ModernButton");
        // Clearing the selection fires SelectionChanged, which resets the form to the defaults for
        // a new booking.
        clear.Click += (_, _) => _list.SelectedItem = null;
        var save = Styled(new Button { Content = T("Save", "Speichern", "حفظ") }, "ModernPrimaryButton");
        save.Click += async (_, _) => await RunAsync(async () =>
        {
            if (_restaurant is null) return;
            // An existing booking is edited as a copy that keeps its status, so the Reservation
            // stored in the list item is left untouched.
            var booking = Selected() is { } selected ? With(selected, selected.Status) : new Reservation { RestaurantId = _restaurant.Id };
            ReadForm(booking);
            // An empty Id marks a booking that has not been created yet.
            if (booking.Id == Guid.Empty)
            {
                var created = await _reservations.CreateAsync(booking);
                Done(T("Reservation #", "Reservierung #", "الحجز #") + created.ReservationNumber + T(" was created.", " wurde angelegt.", " أُنشئ."));
            }
            else
            {
                await _reservations.UpdateAsync(booking);
                Done(T("The reservation was saved.", "Die Reservierung wurde gespeichert.", "تم حفظ الحجز."));
            }
        });
        buttons.Children.Add(clear);
        buttons.Children.Add(save);
        panel.Children.Add(buttons);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>The chosen day's bookings in time order, every status shown.</summary>
    private async Task ReloadAsync()
    {
        if (_restaurant is null) return;
        var day = (_day.SelectedDate ?? DateTime.Today).Date;
        _list.Items.Clear();
        // All of the restaurant's bookings are fetched and filtered here by the date part of their
        // time.
        foreach (var r in (await _reservations.GetByRestaurantIdAsync(_restaurant.Id)).Where(r => r.ReservationDateTime.Date == day))
        {
            // A booking whose table is not in the table list shows an empty table column.
            var table = _table.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (Guid)i.Tag == r.TableId)?.Content;
            var sent = r.ConfirmationSentAtUtc is null ? string.Empty : "  · ✉";
            _list.Items.Add(new ListBoxItem
            {
                Content = $"{r.ReservationDateTime:HH:mm} #{r.ReservationNumber} {r.CustomerName} · {r.GuestCount} {T("guests", "Gäste", "ضيوف")} · {table} · {StatusName(r.Status)}{sent}",
                Tag = r
            });
        }
        // The list was just cleared, so nothing is selected and the form resets to the defaults
        // after every reload.
        ShowSelected();
    }

    private Reservation? Selected() => (_list.SelectedItem as ListBoxItem)?.Tag as Reservation;

    private void ShowSelected()
    {
        var r = Selected();
        // With no booking selected, or a table not in the list, no item matches and the table box
        // is cleared.
        _table.SelectedItem = _table.Items.OfType<ComboBoxItem>().FirstOrDefault(i => r is not null && (Guid)i.Tag == r.TableId);
        _name.Text = r?.CustomerName ?? string.Empty;
        _phone.Text = r?.Phone ?? string.Empty;
        _email.Text = r?.Email ?? string.Empty;
        _guests.Text = (r?.GuestCount ?? 2).ToString(CultureInfo.InvariantCulture);
        _time.Text = r?.ReservationDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "19:00";
        _duration.Text = (r?.DurationMinutes ?? 90).ToString(CultureInfo.InvariantCulture);
        _notes.Text = r?.Notes ?? string.Empty;
        _preOrder.Text = r?.PreOrderNotes ?? string.Empty;
    }

    /// <summary>Copies the form into the booking; a field that cannot be read stops the action with its message.</summary>
    private void ReadForm(Reservation booking)
    {
        // Every field is checked before anything is assigned, so a failed check leaves the booking
        // unchanged.
        if (_table.SelectedItem is not ComboBoxItem { Tag: Guid tableId })
            throw Invalid(T("Choose a table.", "Bitte einen Tisch wählen.", "اختر طاولة."));
        if (!int.TryParse(_guests.Text.Trim(), out var guests))
            throw Invalid(T("Enter the number of guests.", "Bitte die Anzahl der Gäste eingeben.", "أدخل عدد الضيوف."));
        // The "H:mm" format accepts both "9:30" and "19:00".
        if (!TimeOnly.TryParseExact(_time.Text.Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            throw Invalid(T("Enter the time as HH:mm.", "Bitte die Uhrzeit als HH:mm eingeben.", "أدخل الوقت بصيغة HH:mm."));
        if (!int.TryParse(_duration.Text.Trim(), out var duration))
            throw Invalid(T("Enter the duration in minutes.", "Bitte die Dauer in Minuten eingeben.", "أدخل المدة بالدقائق."));

        booking.TableId = tableId;
        booking.CustomerName = _name.Text;
        booking.Phone = _phone.Text;
        booking.Email = _email.Text;
        booking.GuestCount = guests;
        // The time is placed on the day chosen in the date picker, e.g. 19:00 becomes that day
        // plus 19 hours.
        booking.ReservationDateTime = (_day.SelectedDate ?? DateTime.Today).Date + time.ToTimeSpan();
        booking.DurationMinutes = duration;
        booking.Notes = _notes.Text;
        booking.PreOrderNotes = _preOrder.Text;
    }

    /// <summary>
    /// RunAsync shows the message of this exception in the message line.
    /// </summary>
    private static InvalidOperationException Invalid(string text) => new(text);

    /// <summary>A copy of the booking with another status, as UpdateAsync takes the whole booking.</summary>
    private static Reservation With(Reservation r, ReservationStatus status) => new()
    {
        Id = r.Id, RestaurantId = r.RestaurantId, ReservationNumber = r.ReservationNumber, TableId = r.TableId,
        CustomerName = r.CustomerName, Phone = r.Phone, Email = r.Email, GuestCount = r.GuestCount,
        ReservationDateTime = r.ReservationDateTime, DurationMinutes = r.DurationMinutes, Status = status,
        Notes = r.Notes, PreOrderNotes = r.PreOrderNotes, CreatedAtUtc = r.CreatedAtUtc, ConfirmationSentAtUtc = r.ConfirmationSentAtUtc,
    };

    /// <summary>A button that acts on the selected booking and shows what the action reports.</summary>
    private Button Action(string text, string style, Func<Reservation, Task<string>> act)
    {
        var button = Styled(new Button { Content = text }, style);
        button.Click += async (_, _) => await RunAsync(async () =>
        {
            // Without a restaurant, the action does nothing and shows no message.
            if (_restaurant is null) return;
            if (Selected() is not { } reservation)
                throw Invalid(T("Choose a reservation first.", "Bitte zuerst eine Reservierung wählen.", "اختر حجزاً أولاً."));
            Done(await act(reservation));
        });
        return button;
    }

    /// <summary>Runs one action, then reloads the day; a failure shows its message instead.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Disabling the whole view during the await blocks a second click that would run the
        // action twice.
        IsEnabled = false;
        try
        {
            _message.Text = string.Empty;
            await action();
            // The reload runs only after a successful action; on failure, the list and form keep
            // what they showed.
            await ReloadAsync();
        }
        catch (Exception ex) { ShowError(ex); }
        finally { IsEnabled = true; }
    }

    private void Done(string text)
    {
        _message.Foreground = CustomerCardText.Brush("#2F6B3A");
        _message.Text = text;
    }

    private void ShowError(Exception ex)
    {
        _message.Foreground = CustomerCardText.Brush("#B0412F");
        _message.Text = ex.Message;
    }

    private static string StatusName(ReservationStatus status) => status switch
    {
        ReservationStatus.Confirmed => T("Confirmed", "Bestätigt", "مؤكد"),
        ReservationStatus.Seated => T("Seated", "Platziert", "جالس"),
        ReservationStatus.Completed => T("Completed", "Abgeschlossen", "مكتمل"),
        ReservationStatus.Cancelled => T("Cancelled", "Storniert", "ملغى"),
        _ => T("No-show", "Nicht erschienen", "لم يحضر"),
    };

    private static void Add(Grid grid, int column, UIElement element)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static TextBox Field(string text = "") => new() { Text = text, Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8)
    };

    private static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 4, 0, 2) };

    private Button Styled(Button button, string style)
    {
        button.MinWidth = 120;
        button.Height = 38;
        button.Margin = new Thickness(0, 6, 8, 6);
        // If the style resource is not found, the button keeps its default style.
        if (TryFindResource(style) is Style found) button.Style = found;
        return button;
    }

    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);
}
