/*
 * Runs a table booking end to end against the in-memory POS database and a local SMTP server. The
 * restaurant's SMTP settings are pointed at that server and its password goes into
 * SmtpCredentialStore. A reservation is then created and its confirmation mailed, and the mail's
 * recipient, subject and body lines are checked. Status changes are tested last against table
 * conflict detection. The process-wide culture and the stored password are both restored in
 * finally, even when an assertion fails.
 */
using System.Globalization;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class ReservationTests
{
    [Fact]
    public async Task AReservationConfirmationIsMailedAndRecordedAndANoShowFreesTheTable()
    {
        using var pos = await PosDb.CreateAsync();
        var culture = CultureInfo.CurrentCulture;
        // With the invariant culture, the time written into the mail matches the time text the
        // assertions below build with the invariant culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var passwords = new SmtpCredentialStore();
        // The server accepts only this user and password, so the send succeeds only if both the
        // restaurant's SMTP username and the stored password reach it.
        await using var smtp = new LocalSmtpServer("tables@example.test", "book-secret");
        try
        {
            var restaurant = (await pos.Restaurants.GetByIdAsync(pos.RestaurantId))!;
            restaurant.EmailFromAddress = "tables@example.test";
            restaurant.SmtpHost = "127.0.0.1";
            restaurant.SmtpPort = smtp.Port;
            restaurant.SmtpUsername = "tables@example.test";
            await pos.Restaurants.UpdateAsync(restaurant);
            // Reloaded so that the notification service is handed the restaurant as it was saved.
            restaurant = (await pos.Restaurants.GetByIdAsync(pos.RestaurantId))!;
            await passwords.SavePasswordAsync(pos.RestaurantId, "book-secret");

            var table = await pos.TableAsync(7);
            // Tomorrow at 19:30, so the booking lies in the future; with 120 minutes it covers
            // 19:30 to 21:30.
            var at = DateTime.Today.AddDays(1).AddHours(19).AddMinutes(30);
            var booking = await pos.Reservations.CreateAsync(new Reservation
            {
                RestaurantId = pos.RestaurantId, TableId = table.Id, CustomerName = "Meyer", Email = "meyer@example.test",
                GuestCount = 3, ReservationDateTime = at, DurationMinutes = 120, PreOrderNotes = "Birthday cake",
            });

            // The notification service gets its own context and reads the password from the store;
            // ErrorMessage becomes the assertion's message if sending fails.
            var sent = await new SmtpReservationNotificationService(pos.Scope(), passwords).SendConfirmationAsync(booking, restaurant);
            Assert.True(sent.Succeeded, sent.ErrorMessage);
            // The sent time is stored by a separate call, and the read-back below checks it.
            await pos.Reservations.MarkConfirmationSentAsync(booking.Id, DateTime.UtcNow);

            var message = Assert.Single(smtp.Messages);
            Assert.Equal(("meyer@example.test", $"Reservation Confirmation #{booking.ReservationNumber}"), (message.To.Mailboxes.Single().Address, message.Subject));
            foreach (var line in new[] { "Time: " + at.ToString("t", CultureInfo.InvariantCulture), "Table: 7", "Guests: 3", "Duration: 120 minutes", "Pre-order: Birthday cake" })
                Assert.Contains(line, message.TextBody);
            Assert.NotNull((await pos.Reservations.GetByIdAsync(booking.Id))!.ConfirmationSentAtUtc);

            // Seated guests keep the table; a no-show gives it back, as the screen's buttons set them.
            booking.Status = ReservationStatus.Seated;
            await pos.Reservations.UpdateAsync(booking);
            // A 60-minute probe at 20:30 lies inside 19:30 to 21:30, so a seated booking still
            // holds the table.
            Assert.True(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, at.AddHours(1), 60));
            booking.Status = ReservationStatus.NoShow;
            await pos.Reservations.UpdateAsync(booking);
            // The same probe finds no conflict once the booking is a no-show.
            Assert.False(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, at.AddHours(1), 60));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            // Removes this restaurant's password so that the store keeps no entry from the run.
            await passwords.DeletePasswordAsync(pos.RestaurantId);
        }
    }
}
