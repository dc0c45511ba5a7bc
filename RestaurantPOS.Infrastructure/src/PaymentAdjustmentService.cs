/*
 * Adjusts payments that are already recorded: it changes the payment method, voids a payment by
 * cancelling its order, and sets or adds to a tip. Each public operation validates its arguments
 * and requires an authenticated, active current user. It then loads the payment and its order and
 * checks restaurant access twice, once through the authorization service and once by comparing the
 * user's restaurant with the order's. Each change is saved with a PaymentAuditEntry in one
 * database transaction, which is rolled back and rethrown on failure. The audit table also records
 * voids: later void and tip calls look for an existing Voided entry and refuse the change if one
 * exists.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class PaymentAdjustmentService : IPaymentAdjustmentService
{ private readonly AppDbContext _context; private readonly IAuthorizationService _authorization; private readonly ICurrentUserContext _currentUser; public PaymentAdjustmentService(AppDbContext context,IAuthorizationService authorization,ICurrentUserContext currentUser){_context=context;_authorization=authorization;_currentUser=currentUser;}
 /// <summary>
 /// Sets the new method, clears CashReceived and ChangeAmount, and writes a PaymentMethodChanged
 /// entry with the old and new method and the trimmed reason. A whitespace-only reason becomes
 /// null, and one over 500 characters is rejected. The order is loaded without tracking because
 /// only its restaurant is read. Choosing the method the payment already has throws, so no empty
 /// audit entry is written.
 /// </summary>
 public async Task ChangePaymentMethodAsync(Guid paymentId,PaymentMethod newMethod,string?reason=null){if(paymentId==Guid.Empty)throw new ArgumentException("Payment is required.",nameof(paymentId));if(!Enum.IsDefined(newMethod))throw new ArgumentOutOfRangeException(nameof(newMethod),"Payment method is invalid.");var user=_currentUser.User;if(!_currentUser.IsAuthenticated||user is null||!user.IsActive)throw new UnauthorizedAccessException("An authenticated active user is required.");var payment=await _context.Payments.FirstOrDefaultAsync(x=>x.Id==paymentId);if(payment is null)throw new InvalidOperationException("Payment was not found.");var order=await _context.Orders.AsNoTracking().FirstOrDefaultAsync(x=>x.Id==payment.OrderId);if(order is null)throw new InvalidOperationException("Payment order was not found.");_authorization.RequireRestaurant(order.RestaurantId);if(user.RestaurantId!=order.RestaurantId)throw new UnauthorizedAccessException("The current user cannot adjust payments for another restaurant.");if(payment.Method==newMethod)throw new InvalidOperationException("The payment already uses this payment method.");reason=string.IsNullOrWhiteSpace(reason)?null:reason.Trim();if(reason is not null&&reason.Length>500)throw new ArgumentException("Reason cannot exceed 500 characters.",nameof(reason));var previousMethod=payment.Method;await using var transaction=await _context.Database.BeginTransactionAsync();try{payment.Method=newMethod;if(newMethod==PaymentMethod.Cash){payment.CashReceived=null;payment.ChangeAmount=null;}else{payment.CashReceived=null;payment.ChangeAmount=null;}var audit=new PaymentAuditEntry{RestaurantId=order.RestaurantId,PaymentId=payment.Id,OrderId=order.Id,Action=PaymentAuditAction.PaymentMethodChanged,UserId=user.Id,PreviousPaymentMethod=previousMethod,NewPaymentMethod=newMethod,Reason=reason,CreatedAtUtc=DateTime.UtcNow};await _context.PaymentAuditEntries.AddAsync(audit);await _context.SaveChangesAsync();await transaction.CommitAsync();}catch{await transaction.RollbackAsync();throw;}}

 /// <summary>
 /// Voids by moving the paid order to Cancelled and stamping CancelledAt. The payment row is left
 /// as it is, and the void exists only as a Voided audit entry holding the previous method, tip and
 /// recipient.
 /// </summary>
 public async Task VoidPaymentAsync(Guid paymentId,string reason)
 {
  if(paymentId==Guid.Empty)throw new ArgumentException("Payment is required.",nameof(paymentId));
  // A reason is required here, unlike the optional reason for a method change. It is trimmed
  // before the 500-character limit is checked, so surrounding spaces do not count.
  if(string.IsNullOrWhiteSpace(reason))throw new ArgumentException("A cancellation reason is required.",nameof(reason));
  reason=reason.Trim();
  if(reason.Length>500)throw new ArgumentException("Reason cannot exceed 500 characters.",nameof(reason));
  var user=_currentUser.User;
  if(!_currentUser.IsAuthenticated||user is null||!user.IsActive)throw new UnauthorizedAccessException("An authenticated active user is required.");
  var payment=await _context.Payments.FirstOrDefaultAsync(x=>x.Id==paymentId);
  if(payment is null)throw new InvalidOperationException("Payment was not found.");
  // The order is tracked here because its status is changed and saved below.
  var order=await _context.Orders.FirstOrDefaultAsync(x=>x.Id==payment.OrderId);
  if(order is null)throw new InvalidOperationException("Payment order was not found.");
  _authorization.RequireRestaurant(order.RestaurantId);
  if(user.RestaurantId!=order.RestaurantId)throw new UnauthorizedAccessException("The current user cannot void payments for another restaurant.");
  // An earlier Voided audit entry marks a payment as voided. This check comes before the status
  // check so that a repeat void gets the more specific message.
  if(await _context.PaymentAuditEntries.AnyAsync(x=>x.PaymentId==payment.Id&&x.Action==PaymentAuditAction.Voided))throw new InvalidOperationException("This payment has already been voided.");
  if(order.Status!=OrderStatus.Paid)throw new InvalidOperationException("Only a paid order can be voided.");
  await using var transaction=await _context.Database.BeginTransactionAsync();
  try
  {
   order.Status=OrderStatus.Cancelled;
   order.CancelledAt=DateTime.UtcNow;
   var audit=new PaymentAuditEntry{RestaurantId=order.RestaurantId,PaymentId=payment.Id,OrderId=order.Id,Action=PaymentAuditAction.Voided,UserId=user.Id,PreviousPaymentMethod=payment.Method,PreviousTipAmount=payment.TipAmount,PreviousTipRecipient=payment.TipRecipient,Reason=reason,CreatedAtUtc=DateTime.UtcNow};
   await _context.PaymentAuditEntries.AddAsync(audit);
   await _context.SaveChangesAsync();
   await transaction.CommitAsync();
  }
  catch{await transaction.RollbackAsync();throw;}
 }

 /// <summary>
 /// Adds to the current tip. Zero is rejected here, while the core accepts zero so that
 /// AdjustTipAsync can clear a tip.
 /// </summary>
 public Task AddTipAsync(Guid paymentId,decimal additionalTip,TipRecipient tipRecipient)
 {
  if(additionalTip<=0)throw new ArgumentException("Additional tip must be greater than zero.",nameof(additionalTip));
  return AdjustTipCoreAsync(paymentId,additionalTip,tipRecipient,true);
 }

 /// <summary>
 /// Replaces the tip with tipAmount; passing 0 clears the tip and its recipient.
 /// </summary>
 public Task AdjustTipAsync(Guid paymentId,decimal tipAmount,TipRecipient tipRecipient)
 {
  return AdjustTipCoreAsync(paymentId,tipAmount,tipRecipient,false);
 }

 private async Task AdjustTipCoreAsync(Guid paymentId,decimal tipAmount,TipRecipient tipRecipient,bool addToExisting)
 {
  if(paymentId==Guid.Empty)throw new ArgumentException("Payment is required.",nameof(paymentId));
  // For AddTipAsync this checks the increment, not the resulting total: 1.005 fails and 2.50
  // passes.
  if(tipAmount<0||decimal.Round(tipAmount,2)!=tipAmount)throw new ArgumentException("Tip amount must be zero or greater with no more than two decimal places.",nameof(tipAmount));
  if(!Enum.IsDefined(tipRecipient))throw new ArgumentException("Tip recipient is invalid.",nameof(tipRecipient));
  var user=_currentUser.User;
  if(!_currentUser.IsAuthenticated||user is null||!user.IsActive)throw new UnauthorizedAccessException("An authenticated active user is required.");
  var payment=await _context.Payments.FirstOrDefaultAsync(x=>x.Id==paymentId);
  if(payment is null)throw new InvalidOperationException("Payment was not found.");
  var order=await _context.Orders.FirstOrDefaultAsync(x=>x.Id==payment.OrderId);
  if(order is null)throw new InvalidOperationException("Payment order was not found.");
  _authorization.RequireRestaurant(order.RestaurantId);
  if(user.RestaurantId!=order.RestaurantId)throw new UnauthorizedAccessException("The current user cannot adjust tips for another restaurant.");
  // Either a Voided entry or a Cancelled order blocks the change, so an order cancelled without a
  // void entry is also refused.
  if(await _context.PaymentAuditEntries.AnyAsync(x=>x.PaymentId==payment.Id&&x.Action==PaymentAuditAction.Voided)||order.Status==OrderStatus.Cancelled)throw new InvalidOperationException("A cancelled payment cannot be changed.");
  if(order.Status!=OrderStatus.Paid)throw new InvalidOperationException("Only a paid order can have its tip adjusted.");
  // Example: a current tip of 3.50 plus an additional 2.00 gives 5.50, which is then compared and
  // saved as the new absolute amount.
  if(addToExisting)tipAmount=payment.TipAmount+tipAmount;
  // Rejects a change that alters nothing, such as AdjustTipAsync with the same amount and
  // recipient, so no audit entry is written for it.
  if(payment.TipAmount==tipAmount&&payment.TipRecipient==tipRecipient)throw new InvalidOperationException("The tip has not changed.");
  await using var transaction=await _context.Database.BeginTransactionAsync();
  try
  {
   // The old values are captured before the assignments so the audit entry can hold both the
   // before and after values.
   var previousTip=payment.TipAmount;var previousRecipient=payment.TipRecipient;
   payment.TipAmount=tipAmount;
   // A zero tip stores no recipient, so the recipient argument is ignored when a tip is cleared.
   payment.TipRecipient=tipAmount==0?null:tipRecipient;
   // The method goes into both the previous and new fields because a tip change never alters it.
   // No reason is recorded for tip changes.
   var audit=new PaymentAuditEntry{RestaurantId=order.RestaurantId,PaymentId=payment.Id,OrderId=order.Id,Action=PaymentAuditAction.TipAdjusted,UserId=user.Id,PreviousPaymentMethod=payment.Method,NewPaymentMethod=payment.Method,PreviousTipAmount=previousTip,NewTipAmount=payment.TipAmount,PreviousTipRecipient=previousRecipient,NewTipRecipient=payment.TipRecipient,CreatedAtUtc=DateTime.UtcNow};
   await _context.PaymentAuditEntries.AddAsync(audit);
   await _context.SaveChangesAsync();
   await transaction.CommitAsync();
  }
  catch{await transaction.RollbackAsync();throw;}
 }}
