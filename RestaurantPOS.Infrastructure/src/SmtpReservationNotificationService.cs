/*
 * Sends a plain-text reservation confirmation email over SMTP with the restaurant's mail settings,
 * and answers reminder requests with a fixed failure. SendConfirmationAsync validates the sender,
 * host and port, fetches the password from the credential store, then loads the reserved table
 * through the database context, scoped to the restaurant. Only after that does it build and send
 * the message. BuildConfirmationMessage and BuildConfirmationText turn the reservation, restaurant
 * and table into the subject and body. Missing data and send errors return failure results, while
 * null arguments and cancellation throw.
 */
using System.Globalization;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class SmtpReservationNotificationService : IReservationNotificationService
{
    /// <summary>
    /// Used here only to read the reserved table, without tracking, for its table number.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly ISmtpCredentialStore _credentialStore;

    public SmtpReservationNotificationService(
        AppDbContext dbContext,
        ISmtpCredentialStore credentialStore)
    {
        _dbContext = dbContext;
        _credentialStore = credentialStore;
    }

    public async Task<ReservationNotificationResult> SendConfirmationAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(restaurant);

        if (string.IsNullOrWhiteSpace(reservation.Email))
        {
            return ReservationNotificationResult.Failure(
                "The reservation does not have a customer email address.");
        }

        // Only the sender and server settings are validated here; the customer address is first
        // parsed when the message is built.
        var configurationError = ValidateSmtpConfiguration(restaurant);
        if (configurationError is not null)
        {
            return ReservationNotificationResult.Failure(configurationError);
        }

        var password = await _credentialStore.GetPasswordAsync(
            restaurant.Id,
            cancellationToken);

        if (string.IsNullOrWhiteSpace(password))
        {
            return ReservationNotificationResult.Failure(
                "The SMTP password is not configured.");
        }

        // Matching on restaurant id as well means a table id belonging to another restaurant does
        // not resolve; AsNoTracking fits because the table is only read.
        var table = await _dbContext.Tables
            .AsNoTracking()
            .FirstOrDefaultAsync(
                item => item.Id == reservation.TableId && item.RestaurantId == restaurant.Id,
                cancellationToken);

        // A missing table fails before any SMTP connection is opened.
        if (table is null)
        {
            return ReservationNotificationResult.Failure(
                "The reservation table could not be found.");
        }

        try
        {
            // Because building happens inside the try, an unparsable reservation email throws here
            // and returns as a failure result carrying the parser's message.
            var message = BuildConfirmationMessage(reservation, restaurant, table);

            using var client = new SmtpClient();

            // With SSL on, MailKit picks implicit TLS or STARTTLS from the port and server; with
            // it off, the connection is plain.
            var secureSocketOptions = restaurant.SmtpUseSsl
                ? SecureSocketOptions.Auto
                : SecureSocketOptions.None;

            // The ! operators depend on ValidateSmtpConfiguration having returned null for this
            // restaurant.
            await client.ConnectAsync(
                restaurant.SmtpHost!,
                restaurant.SmtpPort!.Value,
                secureSocketOptions,
                cancellationToken);

            // Authentication is skipped when no username is set.
            if (!string.IsNullOrWhiteSpace(restaurant.SmtpUsername))
            {
                await client.AuthenticateAsync(
                    restaurant.SmtpUsername,
                    password,
                    cancellationToken);
            }

            await client.SendAsync(message, cancellationToken);
            await client.DisconnectAsync(quit: true, cancellationToken);

            return ReservationNotificationResult.Success();
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates to the caller; any other
            // exception becomes a failure result.
            return ReservationNotificationResult.Failure(
                "The confirmation email could not be sent. " + exception.Message);
        }
    }

    /// <summary>
    /// After the null checks it always returns a failure result, without contacting a server or the
    /// database.
    /// </summary>
    public Task<ReservationNotificationResult> SendReminderAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(restaurant);

        return Task.FromResult(
            ReservationNotificationResult.Failure("Reservation reminders are disabled."));
    }

    private static MimeMessage BuildConfirmationMessage(
        Reservation reservation,
        Restaurant restaurant,
        Table table)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(restaurant.EmailFromAddress!));
        message.To.Add(MailboxAddress.Parse(reservation.Email));
        message.Subject = $"Reservation Confirmation #{reservation.ReservationNumber}";
        message.Body = new TextPart("plain")
        {
            Text = BuildConfirmationText(reservation, restaurant, table)
        };

        return message;
    }

    private static string BuildConfirmationText(
        Reservation reservation,
        Restaurant restaurant,
        Table table)
    {
        // Date and time use the current culture's short patterns "d" and "t"; under en-US, a 19:30
        // slot prints its time as 7:30 PM.
        var culture = CultureInfo.CurrentCulture;

        var lines = new List<string>
        {
            "Reservation confirmation from " + restaurant.Name,
            string.Empty,
            $"Reservation number: #{reservation.ReservationNumber}",
            "Customer: " + reservation.CustomerName,
            "Date: " + reservation.ReservationDateTime.ToString("d", culture),
            "Time: " + reservation.ReservationDateTime.ToString("t", culture),
            $"Table: {table.TableNumber}",
            $"Guests: {reservation.GuestCount}",
            $"Duration: {reservation.DurationMinutes} minutes"
        };

        // The trimmed pre-order notes and their blank separator line appear only when the notes
        // are not blank.
        if (!string.IsNullOrWhiteSpace(reservation.PreOrderNotes))
        {
            lines.Add(string.Empty);
            lines.Add("Pre-order: " + reservation.PreOrderNotes.Trim());
        }

        lines.Add(string.Empty);
        lines.Add("Thank you for your reservation at " + restaurant.Name + ".");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns the message of the first failing check, or null when all pass; the customer address
    /// is not checked here.
    /// </summary>
    private static string? ValidateSmtpConfiguration(Restaurant restaurant)
    {
        if (string.IsNullOrWhiteSpace(restaurant.EmailFromAddress))
        {
            return "The restaurant From Email is not configured.";
        }

        if (!MailboxAddress.TryParse(restaurant.EmailFromAddress, out _))
        {
            return "The restaurant From Email is invalid.";
        }

        if (string.IsNullOrWhiteSpace(restaurant.SmtpHost))
        {
            return "The SMTP host is not configured.";
        }

        if (!restaurant.SmtpPort.HasValue ||
            restaurant.SmtpPort.Value < 1 ||
            restaurant.SmtpPort.Value > 65535)
        {
            return "The SMTP port is not configured correctly.";
        }

        return null;
    }
}
