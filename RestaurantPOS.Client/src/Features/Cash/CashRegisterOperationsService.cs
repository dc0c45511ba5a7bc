/*
 * Records cash-drawer shifts for a terminal through one Entity Framework context: opening a shift
 * creates a register and its opening-fund movement, later movements attach to an existing register
 * by id, and closing stamps the register's totals and claims payments and unassigned movements.
 * Terminals are matched by id when it is positive, otherwise only by code snapshot.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Cash;

public sealed class CashRegisterOperationsService
{
    /// <summary>
    /// Shared by every method; each call saves its own changes before returning.
    /// </summary>
    private readonly RestaurantDbContext _context;

    public CashRegisterOperationsService(RestaurantDbContext context)
    {
        _context = context;
    }

    public async Task<CashRegister> OpenShiftAsync(
        Terminal terminal,
        int userId,
        decimal openingBalance,
        CancellationToken cancellationToken = default)
    {
        // Counts every register for the terminal, open or closed: with a positive id it matches on
        // id or code, otherwise on code only. Three earlier registers give session number 4.
        var existingOpenCash = await _context.CashRegisters.AsNoTracking().AsQueryable()
            .Where(register => terminal.Id > 0
                ? register.TerminalId == terminal.Id || register.TerminalCodeSnapshot == terminal.Code
                : register.TerminalCodeSnapshot == terminal.Code)
            .CountAsync(cancellationToken);

        var cashRegister = new CashRegister
        {
            UserId = userId,
            TerminalId = terminal.Id,
            TerminalCodeSnapshot = terminal.Code,
            SessionNumber = existingOpenCash + 1,
            OpenedAt = DateTime.Now,
            OpeningBalance = openingBalance
        };

        _context.CashRegisters.Add(cashRegister);
        // Linked through the navigation property rather than an id, so the register's new key is
        // filled in when both rows are inserted by the single save below.
        _context.CashDrawerMovements.Add(new CashDrawerMovement
        {
            TerminalId = terminal.Id,
            TerminalCodeSnapshot = terminal.Code,
            CashRegister = cashRegister,
            Type = CashDrawerMovementType.Opening,
            Amount = openingBalance,
            Reason = "Fondo inicial",
            CreatedByUserId = userId,
            AuthorizedByUserId = userId,
            CreatedAt = DateTime.Now
        });

        await _context.SaveChangesAsync(cancellationToken);
        return cashRegister;
    }

    public async Task RegisterMovementAsync(
        CashRegister register,
        Terminal terminal,
        CashDrawerMovementType type,
        decimal amount,
        string reason,
        int createdByUserId,
        int? authorizedByUserId = null,
        CancellationToken cancellationToken = default)
    {
        // Uses register.Id directly, so the register must already be saved; the movement is
        // written at once by its own save.
        _context.CashDrawerMovements.Add(new CashDrawerMovement
        {
            TerminalId = terminal.Id,
            TerminalCodeSnapshot = terminal.Code,
            CashRegisterId = register.Id,
            Type = type,
            Amount = amount,
            Reason = reason,
            CreatedByUserId = createdByUserId,
            AuthorizedByUserId = authorizedByUserId,
            CreatedAt = DateTime.Now
        });

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<CashShiftCloseResult> CloseShiftAsync(CashShiftCloseRequest request, CancellationToken cancellationToken = default)
    {
        // Captured outside the retried block so a retry keeps the same close time that is also
        // returned.
        var closedAt = DateTime.Now;

        // The transaction sits inside the execution strategy so a retry reruns the whole load,
        // update and commit sequence.
        var executionStrategy = _context.Database.CreateExecutionStrategy();
        await executionStrategy.ExecuteAsync(async () =>
        {
            await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

            try
            {
                // Throws if the register id does not exist, which goes to the rollback below.
                var register = await _context.CashRegisters.FirstAsync(cashRegister => cashRegister.Id == request.CashRegisterId, cancellationToken);

                register.TerminalId = request.Terminal.Id;
                register.TerminalCodeSnapshot = request.Terminal.Code;
                register.ClosedAt = closedAt;
                register.ClosingBalance = request.CountedCash;
                register.Observations = request.Observations;
                register.TotalCash = request.TotalCash;
                register.TotalCard = request.TotalCard;
                // The transfer total is stored in TotalMixed; tips are reset to zero.
                register.TotalMixed = request.TotalTransfer;
                register.TotalTips = 0;
                register.Difference = request.Difference;
                register.TotalSold = request.TotalSold;
                register.TotalExpected = request.ExpectedCash;
                register.ClosedByUserId = request.ClosedByUserId;

                // An empty id list skips the payment query entirely.
                if (request.PaymentIds.Count > 0)
                {
                    // Duplicate ids are removed before the lookup; ids with no matching payment
                    // are ignored.
                    var paymentIds = request.PaymentIds.Distinct().ToList();
                    var payments = await _context.Payments
                        .Where(payment => paymentIds.Contains(payment.Id))
                        .ToListAsync(cancellationToken);

                    foreach (var payment in payments)
                    {
                        payment.CashRegisterId = request.CashRegisterId;
                    }
                }

                // Claims movements with no register made at or after this shift opened, using the
                // same terminal matching rule as opening.
                var orphanMovements = await _context.CashDrawerMovements.AsQueryable()
                    .Where(movement => movement.CashRegisterId == null)
                    .Where(movement => movement.CreatedAt >= register.OpenedAt)
                    .Where(movement => request.Terminal.Id > 0
                        ? movement.TerminalId == request.Terminal.Id || movement.TerminalCodeSnapshot == request.Terminal.Code
                        : movement.TerminalCodeSnapshot == request.Terminal.Code)
                    .ToListAsync(cancellationToken);

                foreach (var movement in orphanMovements)
                {
                    movement.CashRegisterId = request.CashRegisterId;
                }

                // One save writes the register, payments and movements together, then the
                // transaction commits.
                await _context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Rolls back and rethrows, leaving the execution strategy to decide on a retry.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        });

        // Built from the request and the captured time, not reloaded from the database.
        return new CashShiftCloseResult(request.CashRegisterId, closedAt);
    }
}
