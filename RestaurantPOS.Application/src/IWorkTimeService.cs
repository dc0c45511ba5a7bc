using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Per-restaurant roster + clock-in/clock-out + manager corrections, and the shift-handover
/// settlement for a closing staff member's tip-out. Restaurant-scoped.
/// </summary>
public interface IWorkTimeService
{
    Task<IReadOnlyList<StaffMember>> GetEmployeesAsync(Guid restaurantId);
    /// <summary>
    /// Roster entries belong to one restaurant; update and remove then address the employee by id
    /// alone.
    /// </summary>
    Task<StaffMember> AddEmployeeAsync(Guid restaurantId, string name, string jobTitle, string phone);
    Task<StaffMember> UpdateEmployeeAsync(Guid employeeId, string name, string jobTitle, string phone);
    Task RemoveEmployeeAsync(Guid employeeId);

    /// <summary>Shifts (open and closed) overlapping the UTC range, oldest first — for the manager correction board.</summary>
    Task<IReadOnlyList<WorkShift>> GetShiftsAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc);

    /// <summary>
    /// Returns null when the user has no running shift. ClockInAsync hands back that shift instead
    /// of starting another one, and ClockOutAsync closes it. Settlement is looked up by userName,
    /// not userId.
    /// </summary>
    Task<WorkShift?> GetOpenShiftAsync(Guid restaurantId, Guid userId);

    /// <summary>Starts a shift for the user. Returns the existing open shift unchanged if one is already running.</summary>
    Task<WorkShift> ClockInAsync(Guid restaurantId, Guid userId);

    /// <summary>Closes the user's open shift. Returns <c>null</c> if there isn't one.</summary>
    Task<WorkShift?> ClockOutAsync(Guid restaurantId, Guid userId);

    /// <summary>Manager fixes a forgotten or mis-punched shift. End may be null (re-open an oversight).</summary>
    Task<WorkShift> CorrectAsync(Guid shiftId, DateTime startUtc, DateTime? endUtc);

    /// <summary>The closing staff member's tip-out between two Z-Report timestamps — see <see cref="ShiftSettlement"/>.</summary>
    Task<ShiftSettlement> GetSettlementAsync(Guid restaurantId, string userName, DateTime fromUtc, DateTime toUtc);
}
