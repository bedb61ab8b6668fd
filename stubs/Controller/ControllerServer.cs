// Part of the controller stand-in (stubs/Controller): the SDP controller's HTTPS REST interface on
// 127.0.0.1, with the paths and headers of the client's ControllerCoreApi.
using System.Net;
using System.Security.Cryptography;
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
using Shared.Client.Tokens;
using Shared.Client.Url;

namespace Evsatix.Stubs.Controller;

public sealed class ControllerServer : IAsyncDisposable
{
    private readonly ControllerData _data;
    private readonly ControllerCertificates _certificates;
    private readonly object _lock = new();
    private readonly Dictionary<string, LoginSession> _sessions = new();
    private readonly Dictionary<string, UserEntry> _samlTokens = new();
    private readonly Dictionary<string, string> _onBoardingCookies = new();
    private WebApplication? _app;
    private int _downloadPort;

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
        {
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(_certificates.Server));
            // The client downloads an offered installer with a plain HTTP client.
            if (_data.ClientUpdate != null)
            {
                options.Listen(IPAddress.Loopback, 0);
            }
        });
        _app = builder.Build();
        MapRoutes(_app);
        await _app.StartAsync().ConfigureAwait(false);
        var addresses = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses
            .Select(address => new Uri(address)).ToList();
        Port = addresses.First(address => address.Scheme == Uri.UriSchemeHttps).Port;
        _downloadPort = addresses.FirstOrDefault(address => address.Scheme == Uri.UriSchemeHttp)?.Port ?? 0;
    }

    /// <summary>
    /// Completes when the process is asked to stop (SIGINT, SIGTERM).
    /// </summary>
    public Task WaitForShutdownAsync() => _app?.WaitForShutdownAsync() ?? Task.CompletedTask;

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
        // the client fetches it before it knows whom it talks to, and so are the identity
        // provider's pages, which the browser asks for.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path == "/" + ControllerCoreApi.CaCertificatePath || !context.Request.Path.StartsWithSegments("/api"))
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

        if (_data.ClientUpdate is { } clientUpdate)
        {
            app.MapGet("/downloads/" + Path.GetFileName(clientUpdate.Installer),
                () => Results.File(clientUpdate.Installer, "application/octet-stream"));
        }

        app.MapGet("/" + ControllerCoreApi.CaCertificatePath, () => Results.Text(_certificates.CaPem, "application/x-pem-file"));

        app.MapGet("/" + ControllerCoreApi.InfoPath, () => Results.Json(new { apiVersions = _data.ApiVersions }));

        app.MapGet("/" + ControllerCoreApi.IdentityProviderByNamePath + "{name}", (string name) =>
            ProviderResult(_data.FindProvider(name)));

        app.MapGet("/" + ControllerCoreApi.IdentityProviderByIdPath + "{id:guid}", (Guid id) =>
            ProviderResult(_data.FindProvider(id)));

        app.MapPost("/" + ControllerCoreApi.ClaimsTokenPath, (ClaimsTokenRequestContract request, HttpContext context) =>
            ClaimsToken(request, context));
        app.MapPost("/" + ControllerCoreApi.OnBoardingOtpSeedPath, (ClaimsTokenRequestContract request) => OtpSeed(request));
        app.MapPost("/" + ControllerCoreApi.OnBoardingOtpPath, (ClaimsTokenRequestContract request) => OnBoard(request));
        app.MapPost("/" + ControllerCoreApi.RefreshClaimsTokenPath, (HttpContext context) =>
            WithSession(context, session => Results.Json(Issue(session.User).ClaimsToken, statusCode: 200)));
        app.MapPost("/" + ControllerCoreApi.AuthorizePath, (HttpContext context) =>
            WithSession(context, session => Results.Json(Authorize(session))));
        app.MapPost("/" + ControllerCoreApi.VpnCertificatePath, (VpnCertificateContract request, HttpContext context) =>
            WithSession(context, session => Results.Json(new VpnCertificateContract
            {
                Certificate = _certificates.SignClientCertificate(request.PublicKey ?? "", DistinguishedName(session.User)),
            })));
        app.MapGet("/" + ControllerCoreApi.NextCaCertificatePath, (HttpContext context) =>
            WithSession(context, _ => Error(StatusCodes.Status404NotFound, "No next CA certificate.")));
        app.MapPost("/" + ControllerCoreApi.LogoutPath, (HttpContext context) => WithSession(context, session =>
        {
            lock (_lock)
            {
                _sessions.Remove(session.Token);
            }

            Console.WriteLine($"Logged out '{session.User.Username}'.");
            return Results.Ok();
        }));
        // Remedies: the user's TOTP code (of otpSecret) or password gives a new claims token; log
        // packages are taken and their size printed.
        app.MapPost("/" + ControllerCoreApi.OtpSeedPath, (HttpContext context) => WithSession(context, session =>
            session.User.OtpSecret == null
                ? Error(StatusCodes.Status404NotFound, "No second factor for this user.")
                : Results.Json(new OtpInitializationResponseContract { Type = "Secret", Secret = session.User.OtpSecret })));
        app.MapPost("/" + ControllerCoreApi.OtpPath, (Dictionary<string, string?> request, HttpContext context) => WithSession(context, session =>
            session.User.OtpSecret != null && Totp.Verify(session.User.OtpSecret, request.GetValueOrDefault("otp"), DateTimeOffset.UtcNow)
                ? Results.Json(Remedied(session.User, request.GetValueOrDefault("claimSuffix")))
                : Error(StatusCodes.Status401Unauthorized, "The code is not correct.")));
        app.MapPost("/" + ControllerCoreApi.EnterPasswordPath, (Dictionary<string, System.Text.Json.JsonElement> request, HttpContext context) =>
            WithSession(context, session =>
                request.TryGetValue("password", out var password) && password.ValueKind == System.Text.Json.JsonValueKind.String
                && password.GetString() == session.User.Password
                    ? Results.Json(Remedied(session.User, request.TryGetValue("claimSuffix", out var suffix) ? suffix.GetString() : null))
                    : Error(StatusCodes.Status400BadRequest, "The password is not correct.")));
        app.MapPost("/" + ControllerCoreApi.LogsPath, async (HttpContext context) =>
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            return WithSession(context, _ =>
            {
                var id = context.Request.Query["id"].ToString();
                Console.WriteLine($"Logs '{id}' from '{context.Request.Query["hostname"]}': {body.Length} bytes.");
                return Results.Ok();
            });
        });
        app.MapPost("/" + ControllerCoreApi.DeviceScriptsPath, (DeviceScriptsRequestContract request, HttpContext context) =>
            WithSession(context, _ => Results.Json(new List<DeviceScriptFileContract>())));

        // The identity provider's login page of a SAML provider: a form for the user name, whose
        // answer sends the browser to the client's callback with a SAML token.
        app.MapGet("/saml/{provider}/login", (string provider, string? relayState) => Results.Content(
            $"<html><body><form method=\"post\"><input type=\"hidden\" name=\"relayState\" value=\"{WebUtility.HtmlEncode(relayState)}\"/>" +
            "<label>User <input name=\"username\"/></label><button type=\"submit\">Log in</button></form></body></html>", "text/html"));
        app.MapPost("/saml/{provider}/login", async (string provider, HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var user = _data.FindUser(provider, form["username"]);
            var relayState = form["relayState"].ToString();
            if (user == null || !Uri.TryCreate(relayState, UriKind.Absolute, out _))
            {
                return Results.Content("<html><body>Login failed.</body></html>", "text/html", statusCode: StatusCodes.Status401Unauthorized);
            }

            var token = NewToken();
            lock (_lock)
            {
                _samlTokens[token] = user;
            }

            return Results.Redirect(relayState + (relayState.Contains('?') ? "&" : "?") + "token=" + Uri.EscapeDataString(token));
        });
    }

    private sealed record LoginSession(string Token, UserEntry User, string TokenId);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string DistinguishedName(UserEntry user) => $"CN={user.Username}";

    private static IResult Error(int statusCode, string message, object? body = null) =>
        Results.Json(body ?? new { message }, statusCode: statusCode);

    private IResult WithSession(HttpContext context, Func<LoginSession, IResult> answer)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var prefix = ControllerCoreApi.AuthorizationScheme + " ";
        LoginSession? session = null;
        if (header.StartsWith(prefix, StringComparison.Ordinal))
        {
            lock (_lock)
            {
                _sessions.TryGetValue(header[prefix.Length..], out session);
            }
        }

        return session == null ? Error(StatusCodes.Status401Unauthorized, "The claims token is not valid.") : answer(session);
    }

    /// <summary>
    /// The user the request proves to be, or the error answer.
    /// </summary>
    private (UserEntry? User, IResult? Error) Authenticate(ClaimsTokenRequestContract request)
    {
        var provider = _data.FindProvider(request.ProviderName);
        if (provider == null)
        {
            return (null, Error(StatusCodes.Status404NotFound, $"No identity provider '{request.ProviderName}'."));
        }

        UserEntry? user;
        switch (provider.Type)
        {
            case "saml":
                if (string.IsNullOrEmpty(request.SamlToken))
                {
                    return (null, Results.Json(new { message = "Log in on the web." }, statusCode: StatusCodes.Status303SeeOther));
                }

                lock (_lock)
                {
                    _samlTokens.TryGetValue(request.SamlToken, out user);
                }

                break;
            case "certificate":
                user = _certificates.IsIssuedByCa(request.CertificateDer, request.Signature, out var commonName)
                    ? _data.FindUser(provider.Name, commonName)
                    : null;
                break;
            default:
                user = _data.FindUser(provider.Name, request.Username);
                if (user != null && user.Password != request.Password)
                {
                    user = null;
                }

                break;
        }

        return user == null
            ? (null, Error(StatusCodes.Status401Unauthorized, "The user could not be authenticated."))
            : (user, null);
    }

    private IResult ClaimsToken(ClaimsTokenRequestContract request, HttpContext context)
    {
        var (user, error) = Authenticate(request);
        if (error != null)
        {
            if (error is IStatusCodeHttpResult { StatusCode: StatusCodes.Status303SeeOther })
            {
                context.Response.Headers.Location = RedirectUrl(request.ProviderName);
            }

            return error;
        }

        if (!string.IsNullOrEmpty(user!.OnBoarding) && user.OnBoarding != "none")
        {
            bool onBoarded;
            lock (_lock)
            {
                onBoarded = request.OnBoardingCookie != null && _onBoardingCookies.TryGetValue(request.OnBoardingCookie, out var owner) &&
                            owner == user.Username;
            }

            if (!onBoarded)
            {
                return Error(StatusCodes.Status412PreconditionFailed, "A second factor is required.", new
                {
                    message = "A second factor is required.",
                    otpRequired = true,
                    otpMessage = user.OnBoarding == "push" ? "Approve the login on your device." : "Enter the code of your authenticator.",
                    username = user.Username,
                });
            }
        }

        return Results.Json(Issue(user));
    }

    private IResult OtpSeed(ClaimsTokenRequestContract request)
    {
        var (user, error) = Authenticate(request);
        if (error != null)
        {
            return error;
        }

        return user!.OnBoarding == "push"
            ? Results.Json(new OtpInitializationResponseContract { Type = "Push", Timeout = 10 })
            : Results.Json(new OtpInitializationResponseContract
            {
                Type = "Secret",
                Secret = user.OtpSecret,
                OtpAuthUrl = $"otpauth://totp/Evsatix:{Uri.EscapeDataString(user.Username)}?secret={user.OtpSecret}&issuer=Evsatix",
            });
    }

    private async Task<IResult> OnBoard(ClaimsTokenRequestContract request)
    {
        var (user, error) = Authenticate(request);
        if (error != null)
        {
            return Error(StatusCodes.Status401Unauthorized, "The first authentication is not valid.",
                new { failureType = "Login", message = "The first authentication is not valid." });
        }

        bool passed;
        if (user!.OnBoarding == "push")
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
            passed = user.PushApproves;
        }
        else
        {
            passed = user.OtpSecret != null && Totp.Verify(user.OtpSecret, request.Otp, DateTimeOffset.UtcNow);
        }

        if (!passed)
        {
            return Error(StatusCodes.Status401Unauthorized, "The second factor failed.",
                new { failureType = "Otp", message = "The second factor failed." });
        }

        var cookie = NewToken();
        lock (_lock)
        {
            _onBoardingCookies[cookie] = user.Username;
        }

        var authentication = Issue(user);
        authentication.OnBoardingCookie = cookie;
        return Results.Json(authentication);
    }

    /// <summary>
    /// The claims token of a new session of the user, for a passed remedy.
    /// </summary>
    private ClaimsToken Remedied(UserEntry user, string? claimSuffix)
    {
        var claimsToken = Issue(user).ClaimsToken!;
        Console.WriteLine($"Remedy '{claimSuffix}' passed by '{user.Username}'.");
        return claimsToken;
    }

    private AuthenticationData Issue(UserEntry user)
    {
        var session = new LoginSession(NewToken(), user, Guid.NewGuid().ToString());
        lock (_lock)
        {
            _sessions[session.Token] = session;
        }

        Console.WriteLine($"Logged in '{user.Username}' ({user.Provider}).");
        return new AuthenticationData
        {
            ClaimsToken = new ClaimsToken
            {
                Token = session.Token,
                Info = new ClaimsTokenInfo
                {
                    TokenId = session.TokenId,
                    Username = user.Username,
                    DistinguishedName = DistinguishedName(user),
                    Expires = DateTimeOffset.UtcNow.AddHours(8),
                },
            },
            PasswordWarning = user.PasswordWarning == null
                ? null
                : new PasswordWarningContract { Message = user.PasswordWarning, Expires = DateTimeOffset.UtcNow.AddDays(3) },
        };
    }

    /// <summary>
    /// One entitlement token per site of the user, with its gateways and routes from the data
    /// file and an address out of 100.64.0.0/10 for the device.
    /// </summary>
    private AuthorizationData Authorize(LoginSession session)
    {
        var sites = _data.Sites.Where(site => session.User.Sites.Contains(site.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        var index = Math.Abs(session.User.Username.GetHashCode()) % 250 + 1;
        return new AuthorizationData
        {
            Tokens = sites.Select((site, i) => new EntitlementToken
            {
                Token = NewToken(),
                SiteInfo = new SiteInfo
                {
                    Id = site.Id,
                    Name = site.Name,
                    ApiVersion = _data.ApiVersions.Max(),
                    Gateways = site.Gateways.Select(gateway => new GatewayInfo
                    {
                        Name = gateway.Name,
                        Host = gateway.Host,
                        VpnProtocol = Enum.Parse<ConnectionHandshake>(gateway.VpnProtocol, true),
                        Weight = gateway.Weight,
                    }).ToList(),
                    Routes = site.Routes,
                    ExcludedRoutes = site.ExcludedRoutes,
                },
                TokenInfo = new TokenInfo { TokenId = Guid.NewGuid().ToString(), AllocatedIpv4 = $"100.64.{i}.{index}" },
            }).ToList(),
            SiteEntitlements = sites.Select(site => new SiteEntitlements
            {
                SiteName = site.Name,
                Entitlements = [new Entitlement { Name = site.Name, PolicyNames = [$"{site.Name}-access"] }],
            }).ToArray(),
            MessageOfTheDay = session.User.MessageOfTheDay,
            ClientUpdate = _data.ClientUpdate == null
                ? null
                : new ClientUpdateContract
                {
                    Version = _data.ClientUpdate.Version,
                    DownloadUrl = $"http://127.0.0.1:{_downloadPort}/downloads/{Path.GetFileName(_data.ClientUpdate.Installer)}",
                },
        };
    }

    private string RedirectUrl(string provider) => $"https://127.0.0.1:{Port}/saml/{Uri.EscapeDataString(provider)}/login";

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
            RedirectUrl = provider.Type == "saml" ? RedirectUrl(provider.Name) : null,
        });
    }

    private static Task WriteError(HttpContext context, int statusCode, string message)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(new { message }));
    }
}
