/*
 * Maps a minimal-API POST endpoint for logging in a waiter's phone. The request body's username
 * and password go to the authentication service. A failed login gets a 401 with a message, and a
 * successful one gets the user's id, names, role and the mobile permission settings.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsMobileAuthEndpoints
{
    /// <summary>
    /// Signs a waiter's phone in with the same check as the till's login window, and hands back the
    /// user and the phones' permissions.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/mobile/login", async (
            LoginRequest request,
            IServiceScopeFactory scopeFactory,
            MobileWaiterPermissionsService mobilePermissionsService) =>
        {
            // A new authentication service is built for each request from the scope factory; null
            // means the login was rejected.
            var user = await new SecureAuthenticationService(scopeFactory).LoginAsync(request.Username, request.Password);
            if (user is null)
            {
                return Results.Json(
                    new KdsApiMessageResponseDto { Message = "Usuario o contraseña incorrectos" },
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            // Role is sent as its enum number, and Permissions comes from the shared mobile
            // settings, not from this user.
            return Results.Json(new KdsMobileLoginResponseDto
            {
                UserId = user.Id,
                Username = user.Username,
                FullName = user.FullName,
                Role = (int)user.Role,
                Permissions = mobilePermissionsService.GetSettings()
            });
        });
    }
}
