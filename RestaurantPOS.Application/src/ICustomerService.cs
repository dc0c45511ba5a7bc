/*
 * Contract for finding, searching and saving customers by phone number within one restaurant's
 * scope.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ICustomerService
{
    Task<Customer?> FindByPhoneAsync(Guid restaurantId, string phone);
    Task<IEnumerable<Customer>> SearchByPhoneAsync(Guid restaurantId, string phone, int maxResults = 8);
    Task<Customer> SaveAsync(Customer customer);
}
