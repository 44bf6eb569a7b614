using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;

namespace SeldeVia.Kits;

internal static class BasaltApiGateway
{
    /// <summary>
    /// Redirects are not followed, so a backend 3xx reaches the client as is. The infinite timeout
    /// keeps long streamed replies alive, so only a client abort cancels a forward.
    /// </summary>
    private static readonly HttpClient Backend = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false
    }) { Timeout = Timeout.InfiniteTimeSpan };

    internal static WebApplication Create(IPAddress address, int port, int backendPort,
        IReadOnlySet<IPAddress> clients, string key)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        // Removes all log providers, so the host writes no logs.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            // 32 × 1024 × 1024 = 33,554,432 bytes is the largest request body accepted.
            options.Limits.MaxRequestBodySize = 32 * 1024 * 1024;
            options.Listen(address, port);
        });
        var app = builder.Build();
        // The key is encoded once. Supplied keys are encoded as UTF-8, and UTF-8 gives the same
        // bytes as ASCII for ASCII keys.
        var secret = Encoding.ASCII.GetBytes(key);
        app.Use(async (context, next) =>
        {
            var remote = context.Connection.RemoteIpAddress;
            if (remote is null || !clients.Contains(remote))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            if (!HasKey(context.Request, secret))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        app.MapGet("/v1/models", context => ForwardAsync(context, backendPort, "/v1/models"));
        app.MapPost("/v1/chat/completions", context => ForwardAsync(context, backendPort, "/v1/chat/completions"));
        app.MapPost("/v1/messages", context => ForwardAsync(context, backendPort, "/v1/messages"));
        app.MapPost("/v1/messages/count_tokens", context => ForwardAsync(context, backendPort, "/v1/messages/count_tokens"));
        return app;
    }

    /// <summary>
    /// A Bearer header wins over x-api-key. For example, "bearer abc" yields "abc" because the
    /// prefix match ignores case. FixedTimeEquals returns false on any length mismatch.
    /// </summary>
    private static bool HasKey(HttpRequest request, byte[] secret)
    {
        var header = request.Headers.Authorization.ToString();
        var supplied = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header[7..]
            : request.Headers["x-api-key"].ToString();
        return CryptographicOperations.FixedTimeEquals(secret, Encoding.UTF8.GetBytes(supplied));
    }

    private static async Task ForwardAsync(HttpContext context, int backendPort, string path)
    {
        var cancel = context.RequestAborted;
        using var request = new HttpRequestMessage(new HttpMethod(context.Request.Method),
            new UriBuilder("http", "127.0.0.1", backendPort, path).Uri);
        // Only POST sends a body, so GET /v1/models forwards none.
        if (HttpMethods.IsPost(context.Request.Method))
        {
            // With a known length the body streams straight through. A chunked body is first
            // buffered whole in memory, within the Kestrel size cap.
            if (context.Request.ContentLength is { } length)
            {
                request.Content = new StreamContent(context.Request.Body);
                request.Content.Headers.ContentLength = length;
            }
            else
            {
                using var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body, cancel);
                // GetBuffer avoids a copy, and Length trims the unused capacity.
                request.Content = new ByteArrayContent(body.GetBuffer(), 0, (int)body.Length);
            }
            if (context.Request.ContentType is { } type)
                request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
        }
        // Only these headers pass, so the client's own key header also reaches the backend.
        foreach (var header in new[] { "Authorization", "x-api-key", "anthropic-version", "anthropic-beta" })
            if (context.Request.Headers.TryGetValue(header, out var value))
                request.Headers.TryAddWithoutValidation(header, value.ToArray());
        try
        {
            // ResponseHeadersRead returns once headers arrive, letting the body stream as it is
            // produced.
            using var response = await Backend.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
            context.Response.Headers.CacheControl = "no-store";
            context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
            await response.Content.CopyToAsync(context.Response.Body, cancel);
        }
        catch (HttpRequestException) when (!context.Response.HasStarted)
        {
            context.Response.StatusCode = StatusCodes.Status502BadGateway;
        }
    }
}
