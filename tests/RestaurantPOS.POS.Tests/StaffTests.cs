/*
 * Exercises staff accounts, work time, reservations and per-user permissions over the in-memory
 * POS database, with the admin signed in. The tests cover password hashing, login and
 * deactivation, including the rule that keeps the last admin active. They also cover clock-in and
 * clock-out, the cashier settlement after a cash payment with a tip, and overlap checks for
 * bookings on one table. The last test saves a ticked permission list, resets a password and then
 * deactivates the user. The refreshed session is then refused and the user drops off the clock-in
 * roster.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class StaffTests
{
    [Fact]
    public async Task AUserLogsInWithTheHashedPasswordAndAWrongOneIsRefused()
    {
        using var pos = await PosDb.CreateAsync();
        // The account is created as " Carl " and logs in as "CARL" and as "carl", so the name is
        // trimmed and matched without regard to case.
        var carl = await pos.Users.CreateAsync(pos.RestaurantId, " Carl ", "till-pass-1", "Carl Cashier", UserRole.Cashier);
        Assert.NotEqual("till-pass-1", carl.PasswordHash);
        Assert.True(UserPasswordHasher.VerifyPassword("till-pass-1", carl.PasswordHash));

        Assert.Equal(carl.Id, (await pos.Users.AuthenticateAsync(pos.RestaurantId, "CARL", "till-pass-1"))!.Id);
        // The right name with the wrong password returns null rather than throwing.
        Assert.Null(await pos.Users.AuthenticateAsync(pos.RestaurantId, "carl", "till-pass-2"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Users.CreateAsync(pos.RestaurantId, "carl", "x", "Other", UserRole.Cashier));

        await pos.Users.SetActiveAsync(carl.Id, false);
        // The correct password no longer logs in once the user is inactive.
        Assert.Null(await pos.Users.AuthenticateAsync(pos.RestaurantId, "carl", "till-pass-1"));
        // The admin made by setup is the only admin, so deactivating it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Users.SetActiveAsync(pos.Admin.Id, false));  // the last admin
    }

    [Fact]
    public async Task StaffClockInAndOutAndTheClosingCashierIsSettled()
    {
        using var pos = await PosDb.CreateAsync();
        var cook = await pos.WorkTime.AddEmployeeAsync(pos.RestaurantId, "Chris Cook", "Chef", null);

        var shift = await pos.WorkTime.ClockInAsync(pos.RestaurantId, cook.Id);
        // The shift records the employee's name and, as the person who started it, the signed-in
        // admin's name.
        Assert.Equal(("Chris Cook", "Anna Admin"), (shift.UserName, shift.StartedByName));
        // A second clock-in while the shift is open is refused, and so is removing an employee who
        // has an open shift.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.WorkTime.ClockInAsync(pos.RestaurantId, cook.Id));
        Assert.NotNull(await pos.WorkTime.GetOpenShiftAsync(pos.RestaurantId, cook.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.WorkTime.RemoveEmployeeAsync(cook.Id));

        var closed = (await pos.WorkTime.ClockOutAsync(pos.RestaurantId, cook.Id))!;
        Assert.NotNull(closed.EndUtc);
        Assert.Null(await pos.WorkTime.GetOpenShiftAsync(pos.RestaurantId, cook.Id));

        // The window starts a minute back and ends a minute ahead, so it covers the payment taken
        // in between.
        var from = DateTime.UtcNow.AddMinutes(-1);
        var order = await pos.OrderAsync(OrderType.TakeAway, 6);
        // 20 in cash for the 9.50 dish with a 1.00 tip to the employee; the settlement for "Anna
        // Admin" shows 1 payment, 9.50 cash and 1.00 in tips, all of it cash, in EUR.
        await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Cash, 20m, new TipPaymentRequest(1.00m, TipRecipient.Employee));
        var settlement = await pos.WorkTime.GetSettlementAsync(pos.RestaurantId, "Anna Admin", from, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal((1, 9.50m, 1.00m, 1.00m, "EUR"), (settlement.Payments, settlement.Cash, settlement.Tips, settlement.CashTips, settlement.Currency));
    }

    [Fact]
    public async Task AReservationCannotOverlapAnotherOnTheSameTable()
    {
        using var pos = await PosDb.CreateAsync();
        var table = await pos.TableAsync(4);
        var at = DateTime.Today.AddDays(1).AddHours(19);
        Reservation Booking(DateTime when) => new()
        {
            RestaurantId = pos.RestaurantId, TableId = table.Id, CustomerName = "  Meyer ", GuestCount = 4, ReservationDateTime = when, DurationMinutes = 90,
        };

        var first = await pos.Reservations.CreateAsync(Booking(at));
        // The first booking gets number 1 and the status Confirmed, and the customer name is
        // trimmed.
        Assert.Equal((1, ReservationStatus.Confirmed, "Meyer"), (first.ReservationNumber, first.Status, first.CustomerName));
        // The booking covers 19:00 to 20:30; a probe starting at 20:29 overlaps, but one starting
        // exactly at 20:30 does not, so the end time itself is free.
        Assert.True(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, at.AddMinutes(89), 30));
        Assert.False(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, at.AddMinutes(90), 30));
        // A booking at 20:00 falls inside the first one and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Reservations.CreateAsync(Booking(at.AddHours(1))));

        await pos.Reservations.CancelAsync(first.Id);
        // After the cancellation, the 20:00 booking is accepted; its number is 2, so the cancelled
        // booking's number is not reused.
        var second = await pos.Reservations.CreateAsync(Booking(at.AddHours(1)));
        Assert.Equal(2, second.ReservationNumber);
    }
    [Fact]
    public async Task AUserCreatedWithARoleGetsItsTickedPermissionsAndLosesTheSessionWhenDeactivated()
    {
        using var pos = await PosDb.CreateAsync();
        // The Users screen ticks the role's defaults, here with the cash book added and payments taken away.
        var ticked = RolePermissions.Defaults(UserRole.Cashier).Append(AppPermission.ManageCashBook).Where(p => p != AppPermission.Payments);
        var carl = await pos.Users.CreateAsync(pos.RestaurantId, "carl", "till-pass-1", "Carl Cashier", UserRole.Cashier);
        await pos.Users.SetAccessAsync(carl.Id, ticked, null, false);

        var signedIn = (await pos.Users.AuthenticateAsync(pos.RestaurantId, "carl", "till-pass-1"))!;
        var carlsAuth = new AuthorizationService(new SignedInUser(signedIn));
        // The ticked list, not the plain role defaults, decides what the logged-in user may do.
        Assert.True(carlsAuth.HasPermission(AppPermission.OperateOrders) && carlsAuth.HasPermission(AppPermission.ManageCashBook));
        Assert.False(carlsAuth.HasPermission(AppPermission.Payments) || carlsAuth.HasPermission(AppPermission.ManageUsers));
        Assert.Contains(await pos.WorkTime.GetEmployeesAsync(pos.RestaurantId), m => m.Id == carl.Id);

        // A reset password replaces the old one.
        await pos.Users.ChangePasswordAsync(carl.Id, "till-pass-2");
        Assert.Null(await pos.Users.AuthenticateAsync(pos.RestaurantId, "carl", "till-pass-1"));
        Assert.NotNull(await pos.Users.AuthenticateAsync(pos.RestaurantId, "carl", "till-pass-2"));

        // Deactivated, the running session is refused and Carl leaves the clock-in roster.
        await pos.Users.SetActiveAsync(carl.Id, false);
        // After deactivation, refreshing the running session returns null for this user.
        Assert.Null(await new CurrentSessionValidator(pos.Scope()).RefreshAsync(carl.Id, pos.RestaurantId));
        Assert.DoesNotContain(await pos.WorkTime.GetEmployeesAsync(pos.RestaurantId), m => m.Id == carl.Id);
        // The account stays in the user list, marked inactive.
        Assert.Contains(await pos.Users.GetByRestaurantIdAsync(pos.RestaurantId), u => u.Id == carl.Id && !u.IsActive);
    }
}
