/*
 * Loads closed cash-register sessions for a history view, narrowed by terminal, closing-date range
 * and opening user, newest closing first. LoadAsync first runs an Entity Framework query. If that
 * query fails with a SQL error naming the keyword WITH, it reruns the same filters as a hand-built
 * parameterised SQL command. Both paths feed every row through ToRecord, so the expected total and
 * the difference are worked out the same way either way.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Cash;

public static class CashHistoryQueryService
{
    /// <summary>
    /// Only an exception whose message contains that SQL Server syntax text is caught; any other
    /// failure reaches the caller unchanged.
    /// </summary>
    public static async Task<List<CashHistoryRecord>> LoadAsync(RestaurantDbContext context, CashHistoryFilter filter)
    {
        try
        {
            return await LoadWithEntityFrameworkAsync(context, filter);
        }
        catch (Exception ex) when (ex.Message.Contains("Incorrect syntax near the keyword 'WITH'", StringComparison.OrdinalIgnoreCase))
        {
            // The fallback gets the same filter object, so its WHERE clauses and ordering match
            // the Entity Framework query.
            return await LoadWithSqlFallbackAsync(context, filter);
        }
    }

    /// <summary>
    /// Includes the opening user and the terminal, then fetches closing-user names in a separate
    /// query keyed by id.
    /// </summary>
    private static async Task<List<CashHistoryRecord>> LoadWithEntityFrameworkAsync(RestaurantDbContext context, CashHistoryFilter filter)
    {
        var query = context.CashRegisters
            .AsNoTracking()
            .Include(cashRegister => cashRegister.User)
            .Include(cashRegister => cashRegister.Terminal)
            .Where(cashRegister => cashRegister.ClosedAt != null);

        // With a positive terminal id and a code, a session matches on either one. With only a
        // code, it must match the stored snapshot. A terminal id without a code applies no
        // terminal filter at all.
        if (filter.TerminalId.HasValue && filter.TerminalId.Value > 0 && !string.IsNullOrWhiteSpace(filter.TerminalCode))
        {
            query = query.Where(cashRegister => cashRegister.TerminalId == filter.TerminalId || cashRegister.TerminalCodeSnapshot == filter.TerminalCode);
        }
        else if (!string.IsNullOrWhiteSpace(filter.TerminalCode))
        {
            query = query.Where(cashRegister => cashRegister.TerminalCodeSnapshot == filter.TerminalCode);
        }

        // From is truncated to midnight and is inclusive, so any time on the start day counts.
        if (filter.From.HasValue)
            query = query.Where(cashRegister => cashRegister.ClosedAt >= filter.From.Value.Date);

        // To is truncated and moved to the next midnight as an exclusive bound, so every session
        // closed on the To day is included.
        if (filter.To.HasValue)
            query = query.Where(cashRegister => cashRegister.ClosedAt < filter.To.Value.Date.AddDays(1));

        // A zero or negative user id is treated as no filter.
        if (filter.OpeningUserId.HasValue && filter.OpeningUserId.Value > 0)
            query = query.Where(cashRegister => cashRegister.UserId == filter.OpeningUserId);

        var records = await query
            .OrderByDescending(cashRegister => cashRegister.ClosedAt)
            .ToListAsync();

        // Distinct ids keep the name lookup small when one user closed many sessions; sessions
        // with no closer are skipped.
        var closingUserIds = records
            .Where(cashRegister => cashRegister.ClosedByUserId.HasValue)
            .Select(cashRegister => cashRegister.ClosedByUserId!.Value)
            .Distinct()
            .ToList();

        // Ids with no matching user are simply absent from the dictionary, and those sessions get
        // an empty closing name.
        var closingUsers = await context.Users
            .AsNoTracking()
            .Where(user => closingUserIds.Contains(user.Id))
            .ToDictionaryAsync(user => user.Id, user => user.FullName);

        // The terminal code prefers the stored snapshot and falls back to the terminal's current
        // code. A missing closing balance becomes zero.
        return records
            .Select(cashRegister => ToRecord(
                cashRegister.Id,
                cashRegister.OpenedAt,
                cashRegister.ClosedAt ?? cashRegister.OpenedAt,
                string.IsNullOrWhiteSpace(cashRegister.TerminalCodeSnapshot) ? cashRegister.Terminal?.Code ?? string.Empty : cashRegister.TerminalCodeSnapshot,
                cashRegister.User?.FullName ?? string.Empty,
                cashRegister.ClosedByUserId.HasValue && closingUsers.TryGetValue(cashRegister.ClosedByUserId.Value, out var closingUserName) ? closingUserName : string.Empty,
                cashRegister.OpeningBalance,
                cashRegister.TotalSold,
                cashRegister.TotalCash,
                cashRegister.TotalCard,
                cashRegister.TotalMixed,
                cashRegister.TotalExpected,
                recomputeExpectedWhenZero: true,
                cashRegister.ClosingBalance ?? decimal.Zero,
                cashRegister.Difference,
                cashRegister.Observations ?? string.Empty))
            .ToList();
    }

    /// <summary>
    /// Reuses the context's connection and opens it only if it is not already open. Closing users
    /// come from a second LEFT JOIN, so missing users yield NULL names rather than dropped rows.
    /// </summary>
    private static async Task<List<CashHistoryRecord>> LoadWithSqlFallbackAsync(RestaurantDbContext context, CashHistoryFilter filter)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        await using var command = connection.CreateCommand();
        // Filters are appended as AND clauses, and each value goes in through a parameter rather
        // than into the SQL text.
        command.CommandText = @"SELECT c.Id, c.OpenedAt, c.ClosedAt, c.UserId, c.ClosedByUserId, c.OpeningBalance, c.ClosingBalance, c.TotalCash, c.TotalCard, c.TotalMixed, c.Difference, c.TotalSold, c.TotalExpected, c.Observations, c.TerminalCodeSnapshot, u.FullName AS OpeningUser, u2.FullName AS ClosingUser
                                FROM CashRegisters c
                                LEFT JOIN Users u ON u.Id = c.UserId
                                LEFT JOIN Users u2 ON u2.Id = c.ClosedByUserId
                                WHERE c.ClosedAt IS NOT NULL";

        if (filter.TerminalId.HasValue && filter.TerminalId.Value > 0 && !string.IsNullOrWhiteSpace(filter.TerminalCode))
        {
            command.CommandText += " AND (c.TerminalId = @terminalId OR c.TerminalCodeSnapshot = @terminalCode)";
            AddParameter(command, "@terminalId", filter.TerminalId.Value);
            AddParameter(command, "@terminalCode", filter.TerminalCode);
        }
        else if (!string.IsNullOrWhiteSpace(filter.TerminalCode))
        {
            command.CommandText += " AND c.TerminalCodeSnapshot = @terminalCode";
            AddParameter(command, "@terminalCode", filter.TerminalCode);
        }

        if (filter.From.HasValue)
        {
            command.CommandText += " AND c.ClosedAt >= @from";
            AddParameter(command, "@from", filter.From.Value.Date);
        }

        if (filter.To.HasValue)
        {
            command.CommandText += " AND c.ClosedAt < @to";
            AddParameter(command, "@to", filter.To.Value.Date.AddDays(1));
        }

        if (filter.OpeningUserId.HasValue && filter.OpeningUserId.Value > 0)
        {
            command.CommandText += " AND c.UserId = @openingUserId";
            AddParameter(command, "@openingUserId", filter.OpeningUserId.Value);
        }

        // Matches the descending ClosedAt order of the Entity Framework path.
        command.CommandText += " ORDER BY c.ClosedAt DESC";

        var records = new List<CashHistoryRecord>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var openedAt = reader.GetDateTime(reader.GetOrdinal("OpenedAt"));
            // Rows are already filtered to a non-null ClosedAt; the null check mirrors the
            // ClosedAt ?? OpenedAt fallback used elsewhere.
            var closedAt = reader.IsDBNull(reader.GetOrdinal("ClosedAt")) ? openedAt : reader.GetDateTime(reader.GetOrdinal("ClosedAt"));
            records.Add(ToRecord(
                reader.GetInt32(reader.GetOrdinal("Id")),
                openedAt,
                closedAt,
                reader.IsDBNull(reader.GetOrdinal("TerminalCodeSnapshot")) ? string.Empty : reader.GetString(reader.GetOrdinal("TerminalCodeSnapshot")),
                reader.IsDBNull(reader.GetOrdinal("OpeningUser")) ? string.Empty : reader.GetString(reader.GetOrdinal("OpeningUser")),
                reader.IsDBNull(reader.GetOrdinal("ClosingUser")) ? string.Empty : reader.GetString(reader.GetOrdinal("ClosingUser")),
                reader.GetDecimal(reader.GetOrdinal("OpeningBalance")),
                reader.IsDBNull(reader.GetOrdinal("TotalSold")) ? decimal.Zero : reader.GetDecimal(reader.GetOrdinal("TotalSold")),
                reader.GetDecimal(reader.GetOrdinal("TotalCash")),
                reader.GetDecimal(reader.GetOrdinal("TotalCard")),
                reader.GetDecimal(reader.GetOrdinal("TotalMixed")),
                reader.IsDBNull(reader.GetOrdinal("TotalExpected")) ? null : reader.GetDecimal(reader.GetOrdinal("TotalExpected")),
                true,
                reader.IsDBNull(reader.GetOrdinal("ClosingBalance")) ? decimal.Zero : reader.GetDecimal(reader.GetOrdinal("ClosingBalance")),
                reader.IsDBNull(reader.GetOrdinal("Difference")) ? null : reader.GetDecimal(reader.GetOrdinal("Difference")),
                reader.IsDBNull(reader.GetOrdinal("Observations")) ? string.Empty : reader.GetString(reader.GetOrdinal("Observations"))));
        }

        return records;
    }

    /// <summary>
    /// Every call site passes true for recomputeExpectedWhenZero. The argument passed as TotalMixed
    /// arrives here as totalTransfer.
    /// </summary>
    private static CashHistoryRecord ToRecord(int id,
        DateTime openedAt,
        DateTime closedAt,
        string terminalCode,
        string openingUser,
        string closingUser,
        decimal openingBalance,
        decimal totalSold,
        decimal totalCash,
        decimal totalCard,
        decimal totalTransfer,
        decimal? persistedExpected,
        bool recomputeExpectedWhenZero,
        decimal closingBalance,
        decimal? persistedDifference,
        string observations)
    {
        // Example: an opening balance of 100 with cash 250, card 80 and transfer 20 gives 450.
        var computedExpected = openingBalance + totalCash + totalCard + totalTransfer;
        // In recompute mode, only a stored expected value above zero is kept. A stored 430 stays
        // 430, while a stored 0 or null becomes the computed 450. Otherwise, only null is
        // replaced.
        var expected = recomputeExpectedWhenZero
            ? (persistedExpected.HasValue && persistedExpected.Value > decimal.Zero ? persistedExpected!.Value : computedExpected)
            : (persistedExpected ?? computedExpected);
        // A stored difference wins, even when it is zero. Only null is derived: a closing balance
        // of 445 against an expected 450 gives -5.
        var difference = persistedDifference ?? (closingBalance - expected);

        return new CashHistoryRecord(
            id,
            openedAt,
            closedAt,
            terminalCode,
            openingUser,
            closingUser,
            openingBalance,
            totalSold,
            totalCash,
            totalCard,
            totalTransfer,
            expected,
            closingBalance,
            difference,
            observations);
    }

    /// <summary>
    /// Creates the parameter through the command itself so it matches the connection's provider.
    /// The value is assigned as given.
    /// </summary>
    private static void AddParameter(System.Data.Common.DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
