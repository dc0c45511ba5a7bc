/*
 * Puts recovery behind two steps: a preview that assesses every open fiscal transaction of one
 * restaurant, and an execute step that runs one chosen assessment. Both steps check provider
 * readiness and that each assessment's transaction has valid identifiers and the same provider as
 * the capabilities. Execute does not act on the caller's assessment directly. It re-assesses the
 * transaction by OrderId, requires the fresh result to match the caller's copy field by field, and
 * then passes the fresh assessment to the executor; any difference surfaces as a stale error.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Coordinates cancellable fiscal recovery preview and execution.
/// </summary>
public sealed class FiscalRecoveryWorkflow : IFiscalRecoveryWorkflow
{
    /// <summary>
    /// Provides both the restaurant-wide preview and the single-order re-read used before
    /// execution.
    /// </summary>
    private readonly IFiscalRecoveryAssessmentService _assessmentService;
    private readonly IFiscalRecoveryExecutor _executor;

    public FiscalRecoveryWorkflow(
        IFiscalRecoveryAssessmentService assessmentService,
        IFiscalRecoveryExecutor executor
    )
    {
        _assessmentService =
            assessmentService
            ?? throw new ArgumentNullException(
                nameof(assessmentService)
            );

        _executor =
            executor
            ?? throw new ArgumentNullException(
                nameof(executor)
            );
    }

    /// <summary>
    /// Returns the assessment service's list unchanged once it is validated; one invalid entry
    /// rejects the whole list rather than being filtered out.
    /// </summary>
    public async Task<IReadOnlyList<FiscalRecoveryAssessment>>
        PreviewOpenTransactionsAsync(
            Guid restaurantId,
            FiscalProviderCapabilities capabilities,
            CancellationToken cancellationToken = default
        )
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (restaurantId == Guid.Empty)
        {
            throw new ArgumentException(
                "Restaurant id is required.",
                nameof(restaurantId)
            );
        }

        FiscalProviderReadiness
            .EnsureProductionReady(
                capabilities
            );

        var assessments =
            await _assessmentService
                .AssessOpenTransactionsAsync(
                    restaurantId,
                    capabilities,
                    cancellationToken
                );

        // Every entry must belong to the requested restaurant, so a preview never includes another
        // restaurant's transaction.
        ValidateAssessments(
            restaurantId,
            capabilities,
            assessments
        );

        return assessments;
    }

    public async Task<FiscalRecoveryExecutionResult>
        ExecuteAsync(
            FiscalRecoveryAssessment assessment,
            FiscalProviderCapabilities capabilities,
            CancellationToken cancellationToken = default
        )
    {
        cancellationToken.ThrowIfCancellationRequested();

        ArgumentNullException.ThrowIfNull(
            assessment,
            nameof(assessment)
        );

        FiscalProviderReadiness
            .EnsureProductionReady(
                capabilities
            );

        // The caller's assessment is validated first, which also guarantees its FiscalTransaction
        // is non-null before OrderId is read below.
        ValidateAssessment(
            assessment,
            capabilities
        );

        // Re-read the transaction before every mutating action. The execute
        // step must never trust a previous preview snapshot by itself.
        var currentAssessment =
            await _assessmentService
                .AssessOpenTransactionAsync(
                    assessment.FiscalTransaction.OrderId,
                    capabilities,
                    cancellationToken
                );

        // A null re-read means the assessment service no longer reports an open transaction for
        // the order.
        if (currentAssessment is null)
        {
            throw new InvalidOperationException(
                "The fiscal recovery assessment is stale because the transaction is no longer open."
            );
        }

        ValidateAssessment(
            currentAssessment,
            capabilities
        );

        // The comparison runs only after both assessments pass validation, and the executor
        // receives currentAssessment, so the action reflects the freshly read state.
        EnsureAssessmentIsCurrent(
            assessment,
            currentAssessment
        );

        return await _executor.ExecuteAsync(
            currentAssessment,
            capabilities,
            cancellationToken
        );
    }

    /// <summary>
    /// Treats the caller's snapshot as current only if the identifiers, Started status on both
    /// sides, provider, reference, start time, order status, payment presence and recommended
    /// action all match. Provider names are trimmed and compared ignoring case, while references
    /// must match exactly. For example, if the order changed from Paid to Cancelled after the
    /// preview, OrderStatus differs and execution is refused even though the transaction is still
    /// open.
    /// </summary>
    private static void EnsureAssessmentIsCurrent(
        FiscalRecoveryAssessment original,
        FiscalRecoveryAssessment current
    )
    {
        var originalTransaction =
            original.FiscalTransaction;

        var currentTransaction =
            current.FiscalTransaction;

        if (originalTransaction.Id !=
            currentTransaction.Id)
        {
            throw Stale();
        }

        if (originalTransaction.OrderId !=
            currentTransaction.OrderId)
        {
            throw Stale();
        }

        if (originalTransaction.RestaurantId !=
            currentTransaction.RestaurantId)
        {
            throw Stale();
        }

        if (originalTransaction.Status !=
                FiscalTransactionStatus.Started ||
            currentTransaction.Status !=
                FiscalTransactionStatus.Started)
        {
            throw Stale();
        }

        if (!string.Equals(
                originalTransaction.Provider?.Trim(),
                currentTransaction.Provider?.Trim(),
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw Stale();
        }

        if (!string.Equals(
                originalTransaction.TransactionReference,
                currentTransaction.TransactionReference,
                StringComparison.Ordinal
            ))
        {
            throw Stale();
        }

        if (originalTransaction.StartedAtUtc !=
            currentTransaction.StartedAtUtc)
        {
            throw Stale();
        }

        if (original.OrderStatus !=
            current.OrderStatus)
        {
            throw Stale();
        }

        if (original.HasPayment !=
            current.HasPayment)
        {
            throw Stale();
        }

        if (original.RecommendedAction !=
            current.RecommendedAction)
        {
            throw Stale();
        }
    }

    /// <summary>
    /// Creates a new exception on each call; every mismatch in EnsureAssessmentIsCurrent reports
    /// this same message.
    /// </summary>
    private static InvalidOperationException Stale()
    {
        return new InvalidOperationException(
            "The fiscal recovery assessment is stale. Refresh the recovery preview before executing."
        );
    }

    private static void ValidateAssessments(
        Guid restaurantId,
        FiscalProviderCapabilities capabilities,
        IReadOnlyList<FiscalRecoveryAssessment> assessments
    )
    {
        ArgumentNullException.ThrowIfNull(
            assessments,
            nameof(assessments)
        );

        foreach (var assessment in assessments)
        {
            if (assessment is null)
            {
                throw new InvalidOperationException(
                    "The fiscal recovery assessment is invalid."
                );
            }

            var transaction =
                assessment.FiscalTransaction
                ??
                throw new InvalidOperationException(
                    "The fiscal recovery transaction is missing."
                );

            if (transaction.RestaurantId != restaurantId)
            {
                throw new InvalidOperationException(
                    "The fiscal recovery transaction belongs to another restaurant."
                );
            }

            ValidateAssessment(
                assessment,
                capabilities
            );
        }
    }

    /// <summary>
    /// Used by both preview and execute: the transaction must be present, have non-empty
    /// identifiers, and name the capabilities' provider after trimming, ignoring case.
    /// </summary>
    private static void ValidateAssessment(
        FiscalRecoveryAssessment assessment,
        FiscalProviderCapabilities capabilities
    )
    {
        var transaction =
            assessment.FiscalTransaction
            ??
            throw new InvalidOperationException(
                "The fiscal recovery transaction is missing."
            );

        if (transaction.Id == Guid.Empty ||
            transaction.OrderId == Guid.Empty ||
            transaction.RestaurantId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "The fiscal recovery transaction is invalid."
            );
        }

        if (!string.Equals(
                transaction.Provider?.Trim(),
                capabilities.ProviderName?.Trim(),
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "The fiscal provider capabilities do not match the stored transaction provider."
            );
        }
    }
}
