/*
 * Nests a private immutable record in ReportsViewModel holding one refund's kind, amount and
 * reason.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class ReportsViewModel : ObservableObject
    {
        /// <summary>
        /// As a record, two instances with equal kind, amount and reason compare equal.
        /// </summary>
        private sealed record RefundInfo(
            Helpers.RefundKind Kind,
            decimal Amount,
            string Reason);
    }
}
