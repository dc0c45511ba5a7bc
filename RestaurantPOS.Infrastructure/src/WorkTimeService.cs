/*
 * Manages a restaurant's staff roster and work-time shifts on top of the EF Core context. Every
 * public operation begins with a permission check through the authorization service. Some use
 * Authorize, which checks ManageWorkTime plus restaurant scope. Others check ManageSettings first
 * and confirm the restaurant only after loading the entity. Staff are either sign-in accounts from
 * Users or standalone Employees, and shifts refer to both through the same UserId field. A shift
 * with a null EndUtc counts as open. Clock-in refuses a second open shift, clock-out closes the
 * newest one, and settlement totals a named seller's payments in a time window.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class WorkTimeService : IWorkTimeService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public WorkTimeService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// The permission is checked before the restaurant scope. Methods that learn the restaurant
    /// only from a loaded row call RequireRestaurant themselves after the load.
    /// </summary>
    private void Authorize(Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.ManageWorkTime);
        _authorization.RequireRestaurant(restaurantId);
    }

    // The roster: every active account of the restaurant (who can be clocked in or
    // sell), plus the standalone employees who do not sign in.
    public async Task<IReadOnlyList<StaffMember>> GetEmployeesAsync(Guid restaurantId)
    {
        Authorize(restaurantId);
        // Deactivated and deleted accounts are both left out of the roster.
        var users = await _context.Users.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.IsActive && !x.IsDeleted).ToListAsync();
        var employees = await _context.Employees.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.IsActive).ToListAsync();
        // Accounts show FullName, or Username when it is blank, and carry no job title or phone.
        // The merged list is sorted by name, ignoring case in the current culture, so accounts and
        // employees interleave.
        return users.Select(x => new StaffMember(
                x.Id, string.IsNullOrWhiteSpace(x.FullName) ? x.Username : x.FullName, x.Role, null, true, null))
            .Concat(employees.Select(ToMember))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Standalone employees are always reported with the Cashier role and the sign-in flag false.
    /// </summary>
    private static StaffMember ToMember(Employee e) => new(
        e.Id, e.Name, UserRole.Cashier, e.JobTitle, false, e.Phone);

    /// <summary>
    /// A null name becomes empty and is rejected. Length is measured after trimming, so "  Ana  "
    /// is stored as "Ana". Job title and phone are cut to 60 and 40 characters, and blank values
    /// become null.
    /// </summary>
    private static (string name, string? jobTitle, string? phone) Clean(string name, string? jobTitle, string? phone)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("The name is required.");
        if (name.Length > 120) throw new InvalidOperationException("The name is too long.");
        return (name, Trimmed(jobTitle, 60), Trimmed(phone, 40));
    }

    public async Task<StaffMember> AddEmployeeAsync(Guid restaurantId, string name, string? jobTitle, string? phone)
    {
        Authorize(restaurantId);
        // Adding therefore needs both ManageWorkTime, through Authorize, and ManageSettings.
        _authorization.RequirePermission(AppPermission.ManageSettings);
        var (n, t, p) = Clean(name, jobTitle, phone);
        // The duplicate check ignores case and looks only at active employees of the same
        // restaurant. Deactivated employees and accounts may share the name.
        if (await _context.Employees.AnyAsync(x =>
                x.RestaurantId == restaurantId && x.IsActive && x.Name.ToLower() == n.ToLower()))
            throw new InvalidOperationException("An employee with this name already exists.");
        var employee = new Employee { RestaurantId = restaurantId, Name = n, JobTitle = t, Phone = p };
        await _context.Employees.AddAsync(employee);
        await _context.SaveChangesAsync();
        return ToMember(employee);
    }

    public async Task<StaffMember> UpdateEmployeeAsync(Guid employeeId, string name, string? jobTitle, string? phone)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        var employee = await _context.Employees.SingleOrDefaultAsync(x => x.Id == employeeId && x.IsActive)
            ?? throw new InvalidOperationException("Employee was not found.");
        _authorization.RequireRestaurant(employee.RestaurantId);
        var (n, t, p) = Clean(name, jobTitle, phone);
        // The employee itself is excluded, so saving an unchanged name does not count as a
        // duplicate.
        if (await _context.Employees.AnyAsync(x => x.RestaurantId == employee.RestaurantId
                && x.IsActive && x.Name.ToLower() == n.ToLower() && x.Id != employeeId))
            throw new InvalidOperationException("An employee with this name already exists.");
        employee.Name = n;
        employee.JobTitle = t;
        employee.Phone = p;
        // Shifts keep the name written at the time; only the current one follows the rename.
        var open = await _context.WorkShifts.Where(x => x.UserId == employeeId && x.EndUtc == null).ToListAsync();
        foreach (var shift in open) shift.UserName = n;
        await _context.SaveChangesAsync();
        return ToMember(employee);
    }

    public async Task RemoveEmployeeAsync(Guid employeeId)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        // Inactive employees are found too, so removing one twice just sets the flag again.
        var employee = await _context.Employees.SingleOrDefaultAsync(x => x.Id == employeeId)
            ?? throw new InvalidOperationException("Employee was not found.");
        _authorization.RequireRestaurant(employee.RestaurantId);
        if (await _context.WorkShifts.AnyAsync(x => x.UserId == employeeId && x.EndUtc == null))
            throw new InvalidOperationException("Clock the employee out first.");
        // The row is deactivated rather than deleted, so shifts recorded under its id keep
        // pointing at an existing row.
        employee.IsActive = false;
        await _context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<WorkShift>> GetShiftsAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        Authorize(restaurantId);
        // Shifts are chosen by StartUtc in a window that includes fromUtc and excludes toUtc. Open
        // shifts are added whatever their start, so a shift begun before fromUtc but still running
        // appears.
        return await _context.WorkShifts.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId
                        && ((x.StartUtc >= fromUtc && x.StartUtc < toUtc) || x.EndUtc == null))
            .OrderByDescending(x => x.StartUtc).ToListAsync();
    }

    public async Task<WorkShift?> GetOpenShiftAsync(Guid restaurantId, Guid userId)
    {
        Authorize(restaurantId);
        // The newest start wins if more than one open shift exists.
        return await _context.WorkShifts.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.UserId == userId && x.EndUtc == null)
            .OrderByDescending(x => x.StartUtc).FirstOrDefaultAsync();
    }

    // The employee is any account of the restaurant, or a standalone employee, so a
    // server is clocked in without getting a login.
    public async Task<WorkShift> ClockInAsync(Guid restaurantId, Guid userId)
    {
        Authorize(restaurantId);
        // An account matches even when inactive, since only deleted accounts are excluded.
        // Standalone employees are searched only when no account matches the id.
        var user = await _context.Users.AsNoTracking().SingleOrDefaultAsync(x =>
            x.Id == userId && x.RestaurantId == restaurantId && !x.IsDeleted);
        var employee = user is null
            ? await _context.Employees.AsNoTracking().SingleOrDefaultAsync(x =>
                x.Id == userId && x.RestaurantId == restaurantId && x.IsActive)
            : null;
        if (user is null && employee is null) throw new InvalidOperationException("Employee was not found.");
        var displayName = user is not null
            ? (string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName) : employee!.Name;
        // At most one open shift per person and restaurant is allowed at clock-in.
        if (await _context.WorkShifts.AnyAsync(x =>
                x.RestaurantId == restaurantId && x.UserId == userId && x.EndUtc == null))
            throw new InvalidOperationException("This employee is already clocked in.");
        var shift = new WorkShift
        {
            RestaurantId = restaurantId,
            UserId = userId,
            UserName = displayName,
            StartUtc = DateTime.UtcNow,
            StartedByName = _authorization.CurrentUserName
        };
        await _context.WorkShifts.AddAsync(shift);
        await _context.SaveChangesAsync();
        return shift;
    }

    public async Task<WorkShift?> ClockOutAsync(Guid restaurantId, Guid userId)
    {
        Authorize(restaurantId);
        // This query is tracked, so setting EndUtc below is written by SaveChangesAsync.
        var shift = await _context.WorkShifts
            .Where(x => x.RestaurantId == restaurantId && x.UserId == userId && x.EndUtc == null)
            .OrderByDescending(x => x.StartUtc).FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("This employee is not clocked in.");
        shift.EndUtc = DateTime.UtcNow;
        shift.EndedByName = _authorization.CurrentUserName;
        await _context.SaveChangesAsync();
        return shift;
    }

    public async Task<WorkShift> CorrectAsync(Guid shiftId, DateTime startUtc, DateTime? endUtc)
    {
        // The permission is checked before any validation. The restaurant is checked only after
        // the shift is loaded.
        _authorization.RequirePermission(AppPermission.ManageSettings);
        // Unspecified and Local kinds are rejected, not converted.
        if (startUtc.Kind != DateTimeKind.Utc || endUtc is { Kind: not DateTimeKind.Utc })
            throw new ArgumentException("Times must be UTC.");
        if (endUtc is not null && endUtc <= startUtc)
            throw new InvalidOperationException("The end must be after the start.");
        // Start 22:00 and end 23:00 the next day gives 25 hours and is rejected, while exactly 24
        // hours passes. A null end leaves the shift open.
        if (endUtc is not null && endUtc - startUtc > TimeSpan.FromHours(24))
            throw new InvalidOperationException("A shift cannot be longer than 24 hours.");

        var shift = await _context.WorkShifts.SingleOrDefaultAsync(x => x.Id == shiftId)
            ?? throw new InvalidOperationException("Shift was not found.");
        _authorization.RequireRestaurant(shift.RestaurantId);
        shift.StartUtc = startUtc;
        shift.EndUtc = endUtc;
        shift.CorrectedByName = _authorization.CurrentUserName;
        shift.CorrectedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return shift;
    }

    public async Task<ShiftSettlement> GetSettlementAsync(Guid restaurantId, string userName, DateTime fromUtc, DateTime toUtc)
    {
        Authorize(restaurantId);
        // This query is not run here. It is composed into the payment query below, where Contains
        // turns it into a subquery.
        var voided = _context.PaymentAuditEntries
            .Where(a => a.RestaurantId == restaurantId && a.Action == PaymentAuditAction.Voided)
            .Select(a => a.PaymentId);
        // Payments are joined to their orders so that the restaurant filter uses the order's
        // restaurant. The seller is matched by exact CreatedByName, and PaidAt uses a window that
        // excludes toUtc.
        var payments = await _context.Payments.AsNoTracking()
            .Join(_context.Orders.AsNoTracking(),
                p => p.OrderId,
                o => o.Id,
                (p, o) => new { p, o })
            .Where(x => x.o.RestaurantId == restaurantId
                        && x.p.CreatedByName == userName
                        && x.p.PaidAt >= fromUtc
                        && x.p.PaidAt < toUtc
                        && !voided.Contains(x.p.Id))
            .Select(x => x.p)
            .ToListAsync();
        // The currency comes from the first payment found, otherwise from the restaurant, and
        // otherwise falls back to "EUR".
        var currency = payments.Select(p => p.CurrencyCode).FirstOrDefault()
                       ?? await _context.Restaurants.Where(r => r.Id == restaurantId)
                           .Select(r => r.CurrencyCode).FirstOrDefaultAsync()
                       ?? "EUR";
        // Two payments on one order, cash 20 with tip 2 and card 30 with tip 3, give count 2,
        // orders 1, cash 20, card 30, tips 5 and cash tips 2. With no payments every sum is 0.
        return new ShiftSettlement(
            payments.Count,
            payments.Select(p => p.OrderId).Distinct().Count(),
            payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
            payments.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.Amount),
            payments.Sum(p => p.TipAmount),
            payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.TipAmount),
            currency);
    }

    /// <summary>
    /// Whitespace-only input gives null. Otherwise the trimmed text is cut to max characters, so "
    /// 0123  " with max 40 becomes "0123".
    /// </summary>
    internal static string? Trimmed(string? v, int max) =>
        string.IsNullOrWhiteSpace(v) ? null : v.Trim()[..Math.Min(v.Trim().Length, max)];
}
