/*
 * Builds the support page entirely in code: a title and intro, buttons that hand a support message
 * to WhatsApp, email or the website, a read-only box filled from SupportInfo.Describe, and buttons
 * to copy that text, save a diagnostics file, open the license dialog or start a backup. Every
 * action reports through Say, which reuses one status line under the backup button, so each result
 * replaces the previous one. After a backup the info box is recomputed. Labels are looked up in
 * application resources once, at construction, and a missing key shows up as the key itself.
 */
namespace RestaurantPOS.POS.Views;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.POS.Localization;

/// <summary>
/// The support page: contact channels, data the client can send over when they ask for
/// help, and an optional diagnostics export.
/// </summary>
public sealed class SupportView : UserControl
{
    /// <summary>
    /// Holds the text that CopyInfo puts on the clipboard; it is forced to left-to-right with a
    /// monospaced font, so the description keeps its layout even when the page flows right-to-left.
    /// </summary>
    private readonly TextBox _info;
    /// <summary>
    /// Starts collapsed and only appears after the first call to Say.
    /// </summary>
    private readonly TextBlock _message;

    public SupportView()
    {
        _info = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            FlowDirection = FlowDirection.LeftToRight,
            FontFamily = new FontFamily("Consolas"),
            Padding = new Thickness(10),
            MinLines = 8
        };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        // The page follows the current language direction; _info already has an explicit
        // LeftToRight, so it is not affected.
        FlowDirection = LocalizationManager.CurrentFlowDirection;

        var panel = new StackPanel { Margin = new Thickness(30), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock
        {
            Text = L("Support_Title"),
            FontSize = 24,
            FontWeight = FontWeights.Bold
        });
        panel.Children.Add(new TextBlock
        {
            Text = L("Support_Intro"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 22)
        });

        panel.Children.Add(Heading(L("Support_ContactTitle")));
        var contacts = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The message is built by SupportMessage on each press, not once when the page is created.
        contacts.Children.Add(Action(L("Support_WhatsApp"), () => SupportInfo.OpenWhatsApp(SupportInfo.SupportMessage())));
        contacts.Children.Add(Action(L("Support_Email"), () => SupportInfo.OpenMail("Meldevik.18.21 support", SupportInfo.SupportMessage())));
        // OpenWebsite is passed as a method group because it already matches the parameterless
        // callback that Action expects.
        contacts.Children.Add(Action(L("Support_Website"), SupportInfo.OpenWebsite));
        panel.Children.Add(contacts);
        panel.Children.Add(new TextBlock
        {
            Text = L("Support_ReplyNote"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0)
        });

        panel.Children.Add(Heading(L("Support_InfoTitle"), 28));
        panel.Children.Add(new TextBlock
        {
            Text = L("Support_InfoHelp"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 8)
        });
        // Within this class the text is set here and recomputed only after a backup, so it shows
        // the state as of those two moments.
        _info.Text = SupportInfo.Describe();
        panel.Children.Add(_info);

        var info = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        info.Children.Add(Action(L("Support_CopyInfo"), CopyInfo));
        info.Children.Add(Action(L("Support_SaveDiagnostics"), SaveDiagnostics));
        info.Children.Add(Action(L("License_Button"), () => new LicenseWindow { Owner = Window.GetWindow(this) }.ShowDialog()));
        panel.Children.Add(info);

        panel.Children.Add(Heading(L("Support_BackupTitle"), 28));
        var backup = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // An empty callback is passed because the real handler needs the button itself, to disable
        // it during the backup; the async handler is attached once the variable exists.
        var now = Action(L("Support_BackupNow"), () => { });
        now.Click += async (_, _) => await BackupNowAsync(now);
        backup.Children.Add(now);
        panel.Children.Add(backup);
        panel.Children.Add(_message);

        ModernButtons.Apply(panel);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
    }

    /// <summary>
    /// The optional top margin separates later sections, e.g. 28 above the info and backup
    /// headings.
    /// </summary>
    private static TextBlock Heading(string text, double top = 0) => new()
    {
        Text = text,
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, top, 0, 0)
    };

    /// <summary>
    /// Wraps a parameterless callback in a Click handler that ignores sender and arguments, and
    /// gives every page button the same padding and spacing.
    /// </summary>
    private static Button Action(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(18, 9, 18, 9),
            Margin = new Thickness(0, 0, 10, 10),
            FontWeight = FontWeights.SemiBold
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void CopyInfo()
    {
        try
        {
            // Clipboard.SetText can throw a COMException when the clipboard cannot be opened; only
            // that exception is turned into a message, and any other escapes.
            Clipboard.SetText(_info.Text);
            Say(L("Support_Copied"), false);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            Say(L("Support_CopyFailed"), true);
        }
    }

    private void SaveDiagnostics()
    {
        // The default name carries date and minute, e.g. 2024-03-05 14:07 gives
        // Meldevik-Diagnostics-20240305-1407.txt, so repeated saves within a minute propose the
        // same name.
        var dialog = new SaveFileDialog
        {
            FileName = $"Meldevik-Diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Text|*.txt"
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false or null)
        // leaves without writing anything.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The file gets a fresh Describe call rather than the box's current text, then a blank
            // line, a separator and the output of RecentErrors(200).
            File.WriteAllText(
                dialog.FileName,
                SupportInfo.Describe() + Environment.NewLine + Environment.NewLine
                + "---- errors ----" + Environment.NewLine
                + SupportInfo.RecentErrors(200));
            Say(string.Format(L("Support_DiagnosticsSaved"), dialog.FileName), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say(ex.Message, true);
        }
    }

    private async Task BackupNowAsync(Button button)
    {
        // Disabling first stops a second click from starting an overlapping backup; the finally
        // block re-enables the button on every path, including the early return and exceptions.
        button.IsEnabled = false;
        try
        {
            string? database;
            // The scope and its database context are disposed before the backup is awaited, so the
            // context is used only to look up the path.
            using (var scope = App.CreateScope())
            {
                database = AutoBackup.DatabasePathOf(scope.ServiceProvider.GetRequiredService<RestaurantPOS.Infrastructure.AppDbContext>());
            }
            if (database is null)
            {
                Say(L("Backup_CreateError"), true);
                return;
            }

            // Three outcomes follow: created with no warning gives a green success line; created
            // with a warning gives the same success text in red; not created gives the error text
            // with the warning on the next line.
            var (created, warning) = await AutoBackup.BackupNowAsync(database);
            // The status is reloaded after the backup so that LastFile names the file just
            // written.
            var status = AutoBackup.Load();
            if (created)
            {
                Say(string.Format(L("Backup_AutoDone"), status.LastFile), warning is not null);
            }
            else
            {
                Say(L("Backup_CreateError") + "\n" + warning, true);
            }

            _info.Text = SupportInfo.Describe();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void Say(string text, bool error)
    {
        _message.Text = text;
        _message.Foreground = error ? Brushes.Firebrick : Brushes.SeaGreen;
        _message.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Resolves a label through the application's resource lookup; an unknown key returns the key
    /// itself, so an untranslated label appears as its key rather than blank.
    /// </summary>
    private static string L(string key) => Application.Current.TryFindResource(key)?.ToString() ?? key;

    private void OpenLicense()
    {
        new LicenseWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
