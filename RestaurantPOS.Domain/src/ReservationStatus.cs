/*
 * Reservation states: confirmed, seated, completed, cancelled or no-show, numbered from 1.
 */
namespace RestaurantPOS.Domain;

public enum ReservationStatus { Confirmed = 1, Seated = 2, Completed = 3, Cancelled = 4, NoShow = 5 }
