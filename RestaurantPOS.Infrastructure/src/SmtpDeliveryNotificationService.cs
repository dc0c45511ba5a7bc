/*
 * Sends a plain-text delivery order confirmation email over SMTP using the restaurant's own mail
 * settings. SendConfirmationAsync checks the customer address and the restaurant's sender, host
 * and port through ValidateSmtpConfiguration. It then fetches the SMTP password from the
 * credential store by restaurant id, and only after that builds the message and talks to the
 * server. BuildConfirmationMessage wraps the text from BuildConfirmationText in a MIME message.
 * Missing data, bad settings and send errors come back as failure results rather than exceptions,
 * while null arguments and cancellation still throw.
 */
using System.Globalization;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class SmtpDeliveryNotificationService : IDeliveryNotificationService
{
    /// <summary>
    /// Supplies the per-restaurant SMTP password, which is read separately from the host, port and
    /// username held on Restaurant.
    /// </summary>
    private readonly ISmtpCredentialStore _credentialStore;

    public SmtpDeliveryNotificationService(ISmtpCredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    public async Task<ReservationNotificationResult> SendConfirmationAsync(
        DeliveryOrder deliveryOrder,
        Order order,
        Payment payment,
        Restaurant restaurant,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deliveryOrder);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(restaurant);

        // Checked first, so a delivery without an email returns before any configuration check or
        // credential lookup.
        if (string.IsNullOrWhiteSpace(deliveryOrder.CustomerEmail))
        {
            return ReservationNotificationResult.Failure(
                "The delivery does not have a customer email address.");
        }

        // Returns null when sender, customer address, host and port are all usable; a non-null
        // message is passed through unchanged as the failure reason.
        var configurationError = ValidateSmtpConfiguration(
            restaurant,
            deliveryOrder.CustomerEmail);

        if (configurationError is not null)
        {
            return ReservationNotificationResult.Failure(configurationError);
        }

        // The password is fetched only after configuration passes, so a misconfigured restaurant
        // never reaches the credential store.
        var password = await _credentialStore.GetPasswordAsync(
            restaurant.Id,
            cancellationToken);

        if (string.IsNullOrWhiteSpace(password))
        {
            return ReservationNotificationResult.Failure(
                "The SMTP password is not configured.");
        }

        // Message building through disconnect sits inside the try, so an address parse error or an
        // SMTP error becomes a failure result instead of an exception.
        try
        {
            var message = BuildConfirmationMessage(
                deliveryOrder,
                order,
                payment,
                restaurant);

            // The using declaration disposes the client on every exit, including when a send
            // throws before DisconnectAsync runs.
            using var client = new SmtpClient();

            // With SSL enabled, MailKit picks the mode from the port (implicit TLS on 465,
            // otherwise STARTTLS when the server offers it); with it disabled, the connection
            // stays unencrypted.
            var secureSocketOptions = restaurant.SmtpUseSsl
                ? SecureSocketOptions.Auto
                : SecureSocketOptions.None;

            // The null-forgiving operators rely on ValidateSmtpConfiguration having confirmed a
            // non-blank host and a port in 1 to 65535.
            await client.ConnectAsync(
                restaurant.SmtpHost!,
                restaurant.SmtpPort!.Value,
                secureSocketOptions,
                cancellationToken);

            // A blank username skips authentication, and the fetched password then goes unused.
            if (!string.IsNullOrWhiteSpace(restaurant.SmtpUsername))
            {
                await client.AuthenticateAsync(
                    restaurant.SmtpUsername,
                    password,
                    cancellationToken);
            }

            await client.SendAsync(
                message,
                cancellationToken);

            await client.DisconnectAsync(
                quit: true,
                cancellationToken);

            return ReservationNotificationResult.Success();
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException propagate, so cancellation is not
            // reported as a send failure; other exception messages are appended to the fixed
            // prefix.
            return ReservationNotificationResult.Failure(
                "The delivery confirmation email could not be sent. " +
                exception.Message);
        }
    }

    private static MimeMessage BuildConfirmationMessage(
        DeliveryOrder deliveryOrder,
        Order order,
        Payment payment,
        Restaurant restaurant)
    {
        var message = new MimeMessage();

        // Both addresses already passed TryParse in validation, so these Parse calls are expected
        // to succeed.
        message.From.Add(MailboxAddress.Parse(restaurant.EmailFromAddress!));
        message.To.Add(MailboxAddress.Parse(deliveryOrder.CustomerEmail));

        message.Subject =
            $"Delivery Order Confirmation #{order.OrderNumber}";

        message.Body = new TextPart("plain")
        {
            Text = BuildConfirmationText(
                deliveryOrder,
                order,
                payment,
                restaurant)
        };

        return message;
    }

    private static string BuildConfirmationText(
        DeliveryOrder deliveryOrder,
        Order order,
        Payment payment,
        Restaurant restaurant)
    {
        var culture = CultureInfo.CurrentCulture;

        // Falls back to the restaurant currency when the payment has none, so every amount line
        // shares one currency code.
        var currency = string.IsNullOrWhiteSpace(payment.CurrencyCode)
            ? restaurant.CurrencyCode
            : payment.CurrencyCode;

        // Example under an en-US culture: if CurrencyInfo reports zero decimals, 1234.4 becomes
        // "1,234" plus the code; any other count uses F2, so 1234.5 becomes "1234.50" with no
        // grouping separator.
        string Money(decimal amount)
        {
            var decimals = CurrencyInfo.Decimals(currency);

            return amount.ToString(
                decimals == 0 ? "#,##0" : "F2",
                culture) + " " + currency;
        }

        var lines = new List<string>
        {
            "Delivery order confirmation from " + restaurant.Name,
            string.Empty,
            $"Order number: #{order.OrderNumber}",
            "Customer: " + deliveryOrder.CustomerFullName,
            "Phone: " + deliveryOrder.CustomerPhone,
            "Address: " + deliveryOrder.Street + " " +
                deliveryOrder.HouseNumber,
            deliveryOrder.PostalCode + " " + deliveryOrder.City,
            $"Estimated delivery time: " +
                $"{deliveryOrder.EstimatedDeliveryMinutes} minutes",
            string.Empty,
            "Items:"
        };

        foreach (var item in order.Items)
        {
            // Blank optional parts collapse to empty strings, so quantity 2, product number 12 and
            // no variant print as "2 x #12 Name @ unit = total".
            var productNumber = string.IsNullOrWhiteSpace(item.ProductNumber)
                ? string.Empty
                : "#" + item.ProductNumber + " ";

            var variant = string.IsNullOrWhiteSpace(item.VariantLabel)
                ? string.Empty
                : " (" + item.VariantLabel + ")";

            lines.Add(
                $"{item.Quantity} x {productNumber}{item.ProductName}{variant} " +
                $"@ {Money(item.UnitPrice)} = {Money(item.TotalPrice)}");
        }

        // The discount line appears only for a positive amount; the "0.##" format drops trailing
        // zeros, so 10.50 prints as 10.5 and 15 as 15.
        if (order.DiscountAmount > 0)
        {
            lines.Add(string.Empty);

            lines.Add(
                $"Discount ({order.DiscountPercentage.ToString("0.##", culture)}%): " +
                $"-{Money(order.DiscountAmount)}");
        }

        lines.Add(string.Empty);
        lines.Add("Delivery Fee: " + Money(deliveryOrder.DeliveryFee));
        // The total is the recorded payment amount, not a sum of the item, discount and fee lines
        // above.
        lines.Add("Total: " + Money(payment.Amount));

        // Any method other than Cash is labelled Card.
        lines.Add(
            "Payment Method: " +
            (payment.Method == PaymentMethod.Cash ? "Cash" : "Card"));

        if (payment.Method == PaymentMethod.Cash)
        {
            // Missing cash-received or change values print as zero rather than being left out.
            lines.Add(
                "Cash Received: " +
                Money(payment.CashReceived ?? 0));

            lines.Add(
                "Change: " +
                Money(payment.ChangeAmount ?? 0));
        }

        if (!string.IsNullOrWhiteSpace(deliveryOrder.CustomerNotes))
        {
            lines.Add(string.Empty);
            lines.Add(
                "Delivery notes: " +
                deliveryOrder.CustomerNotes.Trim());
        }

        lines.Add(string.Empty);
        lines.Add(
            "Thank you for your order at " +
            restaurant.Name + ".");

        // Lines are joined with the host's newline sequence; the empty entries become the blank
        // separator lines.
        return string.Join(
            Environment.NewLine,
            lines);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a missing sender is reported even
    /// when the port is also wrong.
    /// </summary>
    private static string? ValidateSmtpConfiguration(
        Restaurant restaurant,
        string customerEmail)
    {
        if (string.IsNullOrWhiteSpace(restaurant.EmailFromAddress))
        {
            return "The restaurant From Email is not configured.";
        }

        // TryParse only confirms that the address parses; the result is discarded and parsed again
        // when the message is built.
        if (!MailboxAddress.TryParse(
                restaurant.EmailFromAddress,
                out _))
        {
            return "The restaurant From Email is invalid.";
        }

        if (!MailboxAddress.TryParse(customerEmail, out _))
        {
            return "The customer email address is invalid.";
        }

        if (string.IsNullOrWhiteSpace(restaurant.SmtpHost))
        {
            return "The SMTP host is not configured.";
        }

        // Rejects a missing port and any value outside the TCP range 1 to 65535.
        if (!restaurant.SmtpPort.HasValue ||
            restaurant.SmtpPort.Value < 1 ||
            restaurant.SmtpPort.Value > 65535)
        {
            return "The SMTP port is not configured correctly.";
        }

        return null;
    }
}
