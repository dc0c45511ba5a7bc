/*
 * Fiscal transaction states, with explicit values numbered from 1 to 5.
 */
namespace RestaurantPOS.Domain;

public enum FiscalTransactionStatus { Started = 1, Finished = 2, Cancelled = 3, PendingStart = 4, Failed = 5 }
