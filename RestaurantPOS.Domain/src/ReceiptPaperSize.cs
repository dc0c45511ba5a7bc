/*
 * Receipt paper formats: two thermal widths and A4, with values from 1.
 */
namespace RestaurantPOS.Domain;

public enum ReceiptPaperSize { Thermal80mm = 1, Thermal58mm = 2, A4 = 3 }
