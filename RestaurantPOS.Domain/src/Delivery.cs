/*
 * Enumerations for order type, delivery status, delivery payment type and provider, and how
 * delivery charges are calculated.
 */
namespace RestaurantPOS.Domain;

public enum OrderType { Restaurant = 0, TakeAway = 1, Delivery = 2 }
public enum DeliveryStatus { New = 0, Preparing = 1, Ready = 2, OutForDelivery = 3, Delivered = 4, Cancelled = 5 }
public enum DeliveryPaymentType { PayOnDelivery = 1, PaidOnline = 2 }
/// <summary>
/// None is 0, so a field of this type that was never set holds None.
/// </summary>
public enum DeliveryPaymentProvider { None = 0, Cash = 1, Card = 2, Lieferando = 3, PayPal = 4 }
public enum DeliveryCalculationMode { Route = 0, Zone = 1 }
