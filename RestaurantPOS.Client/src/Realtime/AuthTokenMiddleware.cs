using Microsoft.AspNetCore.Http;

namespace RestaurantPOS.Client.Realtime
{
	/// <summary>
	/// Lets a request through only with the KDS token (KdsTokenProvider), given as ?token= (as the hub
	/// URL carries it) or as "Authorization: Bearer". /health stays open so the connection check can
	/// reach the server without it.
	/// </summary>
	public class AuthTokenMiddleware
	{
		private readonly RequestDelegate _next;
		private readonly string _token;

		public AuthTokenMiddleware(RequestDelegate next, string token)
		{
			_next = next;
			_token = token;
		}

		public async Task InvokeAsync(HttpContext context)
		{
			if (context.Request.Path.Equals("/health", StringComparison.OrdinalIgnoreCase))
			{
				await _next(context);
				return;
			}

			var supplied = context.Request.Query["token"].ToString();
			var authorization = context.Request.Headers.Authorization.ToString();
			if (string.IsNullOrEmpty(supplied) && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
				supplied = authorization["Bearer ".Length..].Trim();

			if (!string.Equals(supplied, _token, StringComparison.Ordinal))
			{
				context.Response.StatusCode = StatusCodes.Status401Unauthorized;
				return;
			}

			await _next(context);
		}
	}
}
