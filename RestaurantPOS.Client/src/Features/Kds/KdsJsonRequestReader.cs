/*
 * Reads the whole request body as text and deserializes it case-insensitively into T, returning
 * the raw text with either the value or the caught exception instead of throwing.
 */
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace RestaurantPOS.Client.Features.Kds;

/// <summary>Reads raw KDS JSON bodies so request-shape problems can be reported clearly.</summary>
public sealed record KdsJsonReadResult<T>(T? Value, string RawBody, Exception? Error);

public static class KdsJsonRequestReader
{
    public static async Task<KdsJsonReadResult<T>> ReadAsync<T>(HttpRequest request)
    {
        string body = string.Empty;
        try
        {
            using var reader = new StreamReader(request.Body);
            body = await reader.ReadToEndAsync();
            var value = JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // For a reference type T, a body of JSON null gives a null Value with no Error.
            return new KdsJsonReadResult<T>(value, body, null);
        }
        catch (Exception ex)
        {
            // If reading the body failed, body is still empty here.
            return new KdsJsonReadResult<T>(default, body, ex);
        }
    }
}
