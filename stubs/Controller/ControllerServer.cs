// Part of the controller stand-in (stubs/Controller): the SDP controller's HTTPS REST interface on
// 127.0.0.1, with the paths and headers of the client's ControllerCoreApi.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Url;

namespace Evsatix.Stubs.Controller;

public sealed class ControllerServer : IAsyncDisposable
{
    private readonly ControllerData _data;
    private readonly ControllerCertificates _certificates;
    private WebApplication? _app;

    public ControllerServer(ControllerData data, ControllerCertificates certificates)
    {
        _data = data;
        _certificates = certificates;
    }

    public int Port { get; private set; }

    public string CaFingerprint => _certificates.CaFingerprint;

    /// <summary>
    /// The profile URL of an identity provider, as the client's UrlFormatter reads it.
    /// </summary>
    public string ProfileUrl(string provider) =>
        $"https://127.0.0.1:{Port}/?{UrlFormatter.FingerprintParameter}={CaFingerprint}&{UrlFormatter.ProviderParameter}={Uri.EscapeDataString(provider)}";

    /// <summary>
    /// Listens on 127.0.0.1 at the port (0: one the system picks).
    /// </summary>
    public async Task StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(_certificates.Server)));
        _app = builder.Build();
        MapRoutes(_app);
        await _app.StartAsync().ConfigureAwait(false);
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync().ConfigureAwait(false);
            await _app.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void MapRoutes(WebApplication app)
    {
        // Every request names the API version it speaks; one the controller does not speak is
        // refused with 406 before anything else. The CA certificate is served to any version, as
        // the client fetches it before it knows whom it talks to.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path == "/" + ControllerCoreApi.CaCertificatePath)
            {
                await next(context);
                return;
            }

            var header = context.Request.Headers[ControllerCoreApi.ApiVersionHeader].ToString();
            if (!int.TryParse(header, out var version) || !_data.ApiVersions.Contains(version))
            {
                await WriteError(context, StatusCodes.Status406NotAcceptable, $"API version '{header}' is not supported.");
                return;
            }

            await next(context);
        });

        app.MapGet("/" + ControllerCoreApi.CaCertificatePath, () => Results.Text(_certificates.CaPem, "application/x-pem-file"));

        app.MapGet("/" + ControllerCoreApi.InfoPath, () => Results.Json(new { apiVersions = _data.ApiVersions }));

        app.MapGet("/" + ControllerCoreApi.IdentityProviderByNamePath + "{name}", (string name) =>
            ProviderResult(_data.FindProvider(name)));

        app.MapGet("/" + ControllerCoreApi.IdentityProviderByIdPath + "{id:guid}", (Guid id) =>
            ProviderResult(_data.FindProvider(id)));
    }

    private IResult ProviderResult(IdentityProviderEntry? provider)
    {
        if (provider == null)
        {
            return Results.Json(new { message = "No such identity provider." }, statusCode: StatusCodes.Status404NotFound);
        }

        return Results.Json(new ProviderNameObject
        {
            Id = provider.Id,
            Name = provider.Name,
            Type = provider.Type,
            DisplayName = provider.DisplayName ?? provider.Name,
        });
    }

    private static Task WriteError(HttpContext context, int statusCode, string message)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(new { message }));
    }
}
