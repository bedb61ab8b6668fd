using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Client.DeviceClaims.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller's REST interface over HTTPS. The connection is pinned to the controller's CA:
/// a server certificate that does not chain to it fails with CertificateInvalidException
/// (InvalidCa). Error answers come out as HTTP exceptions carrying the status and the body,
/// network failures as IOException and unreadable answers as FormatException.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// The paths below the controller URL, and the headers. The controller stand-in uses the same.
    /// </summary>
    public const string CaCertificatePath = "api/ca-certificate";
    public const string InfoPath = "api/info";
    public const string IdentityProviderByNamePath = "api/identity-providers/by-name/";
    public const string IdentityProviderByIdPath = "api/identity-providers/";
    public const string ClaimsTokenPath = "api/claims-token";
    public const string RefreshClaimsTokenPath = "api/claims-token/refresh";
    public const string AuthorizePath = "api/authorize";
    public const string VpnCertificatePath = "api/vpn-certificate";
    public const string NextCaCertificatePath = "api/next-ca-certificate";
    public const string LogoutPath = "api/logout";
    public const string DeviceScriptsPath = "api/device-scripts";
    public const string OnBoardingOtpSeedPath = "api/on-boarding/otp-seed";
    public const string OnBoardingOtpPath = "api/on-boarding/otp";
    public const string ApiVersionHeader = "X-Evsatix-Api-Version";
    /// <summary>
    /// Calls made for a logged-in user carry the claims token as "Bearer token".
    /// </summary>
    public const string AuthorizationScheme = "Bearer";
    public const string OverrideSrcIpHeader = "X-Evsatix-Override-Src-Ip";

    /// <summary>
    /// The API version asked for until an entitlement names the site's version.
    /// </summary>
    public const int DefaultApiVersion = 1;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly TimeSpan _timeout;
    private HttpClient? _httpClient;
    private X509Certificate2? _caCertificate;
    private int _apiVersion = DefaultApiVersion;

    /// <summary>
    /// Why the last server certificate was rejected: true when it does not chain to the CA, false
    /// for any other reason, null when none was rejected since the last request began.
    /// </summary>
    private bool? _certificateFailure;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _timeout = TimeSpan.FromSeconds(connectionTimeout > 0 ? connectionTimeout : 30);
    }

    public bool IsInitialized => _httpClient != null;

    public ControllerUrl ControllerUrl { get; private set; }

    /// <summary>
    /// Pins the connection to the CA and asks the controller whether it speaks this client's API
    /// version. Throws ApiVersionIncompatibleException when it does not; IsInitialized stays
    /// false on any failure.
    /// </summary>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        CleanUp();
        ControllerUrl = controllerUrl;
        _caCertificate = LoadCertificate(caCertificate);
        var client = CreatePinnedClient(_caCertificate);
        try
        {
            try
            {
                Send(client, HttpMethod.Get, InfoPath);
            }
            catch (HttpNotAcceptableException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }
        catch
        {
            client.Dispose();
            throw;
        }

        _httpClient = client;
    }

    /// <summary>
    /// Uses the API version of a site from now on, without contacting the controller.
    /// </summary>
    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string? caCertificate)
    {
        CleanUp();
        ControllerUrl = controllerUrl;
        _apiVersion = apiVersion;
        if (caCertificate == null)
        {
            return;
        }

        _caCertificate = LoadCertificate(caCertificate);
        _httpClient = CreatePinnedClient(_caCertificate);
    }

    /// <summary>
    /// Drops the open connections; the next call connects again.
    /// </summary>
    public void ResetConnection()
    {
        if (_httpClient == null || _caCertificate == null)
        {
            return;
        }

        _httpClient.Dispose();
        _httpClient = CreatePinnedClient(_caCertificate);
    }

    public void CleanUp()
    {
        _httpClient?.Dispose();
        _httpClient = null;
        _caCertificate = null;
    }

    /// <summary>
    /// Fetches the controller's CA certificate, sent as PEM or base64 DER, and returns it as base64
    /// DER, the form the secure storage keeps. The server certificate cannot be checked yet: the
    /// caller checks the returned CA against the fingerprint of the profile URL.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        using var handler = new SocketsHttpHandler
        {
            ConnectTimeout = _timeout,
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = (_, _, _, _) => true }
        };
        using var client = new HttpClient(handler, false) { BaseAddress = controllerUrl.Url, Timeout = _timeout };
        var caCertificate = Send(client, HttpMethod.Get, CaCertificatePath);
        if (string.IsNullOrWhiteSpace(caCertificate))
        {
            throw new FormatException("The controller sent an empty CA certificate.");
        }

        using var certificate = LoadCertificate(caCertificate);
        return Convert.ToBase64String(certificate.RawData);
    }

    /// <summary>
    /// Null when the controller knows no identity provider of that name.
    /// </summary>
    public ProviderNameObject? GetIdentityProviderByName(string name)
    {
        return GetOrNull<ProviderNameObject>(IdentityProviderByNamePath + Uri.EscapeDataString(name));
    }

    public ProviderNameObject? GetIdentityProviderById(Guid id)
    {
        return GetOrNull<ProviderNameObject>(IdentityProviderByIdPath + id.ToString("D"));
    }

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken? claimsToken, IEnumerable<string> scriptNames)
    {
        var request = new DeviceScriptsRequestContract { Names = scriptNames.ToList() };
        return ReadJson<List<DeviceScriptFileContract>>(Send(RequireClient(), HttpMethod.Post, DeviceScriptsPath, Json(request), claimsToken));
    }

    /// <summary>
    /// Authenticates with what the identity provider holds. 303 asks for a web login, 401 means
    /// the proof was refused, 412 that the device must pass a second factor first.
    /// </summary>
    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken,
        string? onBoardingCookie)
    {
        var request = CreateClaimsTokenRequest(provider, deviceInfo);
        request.OnBoardingCookie = onBoardingCookie;
        return ReadJson<AuthenticationData>(Send(RequireClient(), HttpMethod.Post, ClaimsTokenPath, Json(request), claimsToken));
    }

    /// <summary>
    /// The entitlements of the logged-in user; 402 when the controller's licence allows no more
    /// users.
    /// </summary>
    public AuthorizationData Authorize(ClaimsToken? claimsToken, string? deviceClaimsToken)
    {
        var request = new AuthorizeRequestContract { DeviceClaimsToken = deviceClaimsToken };
        return ReadJson<AuthorizationData>(Send(RequireClient(), HttpMethod.Post, AuthorizePath, Json(request), claimsToken));
    }

    /// <summary>
    /// The certificate the controller's CA issued for the key; null when it issued none.
    /// </summary>
    public string? SignVpnCertificate(ClaimsToken? claimsToken, string rsaPublicKey)
    {
        var request = new VpnCertificateContract { PublicKey = rsaPublicKey };
        var answer = ReadJson<VpnCertificateContract>(Send(RequireClient(), HttpMethod.Post, VpnCertificatePath, Json(request), claimsToken));
        return string.IsNullOrEmpty(answer.Certificate) ? null : answer.Certificate;
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        var request = CreateClaimsTokenRequest(provider, deviceInfo);
        return ReadJson<OtpInitializationResponseContract>(Send(RequireClient(), HttpMethod.Post, OnBoardingOtpSeedPath, Json(request))).ToSeed();
    }

    /// <summary>
    /// Passes the second factor of a new device; the answer carries the on-boarding cookie that
    /// spares the device the next time. The request waits up to the seed's timeout (a push).
    /// </summary>
    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo,
        string otp, string? radiusState, int timeout)
    {
        var request = CreateClaimsTokenRequest(provider, deviceInfo);
        request.Otp = otp;
        request.RadiusState = radiusState;
        var waitFor = TimeSpan.FromSeconds(Math.Max(timeout, 0)) + _timeout;
        return ReadJson<AuthenticationData>(Send(RequireClient(), HttpMethod.Post, OnBoardingOtpPath, Json(request), claimsToken, waitFor));
    }

    public ClaimsToken RefreshClaimsToken(ClaimsToken? claimsToken)
    {
        return ReadJson<ClaimsToken>(Send(RequireClient(), HttpMethod.Post, RefreshClaimsTokenPath, null, claimsToken));
    }

    /// <summary>
    /// The CA the controller moves to, as base64 DER; 404 when it announced none.
    /// </summary>
    public string GetNextCaCertificate(ClaimsToken? claimsToken)
    {
        var caCertificate = Send(RequireClient(), HttpMethod.Get, NextCaCertificatePath, null, claimsToken);
        using var certificate = LoadCertificate(caCertificate);
        return Convert.ToBase64String(certificate.RawData);
    }

    public void Logout(ClaimsToken? claimsToken)
    {
        Send(RequireClient(), HttpMethod.Post, LogoutPath, null, claimsToken);
    }

    /// <summary>
    /// The operations that answer what a gateway asks of the user (remedies) and its log
    /// requests; the controller stand-in uses the same paths.
    /// </summary>
    public const string OtpSeedPath = "api/remedy/otp-seed";
    public const string OtpPath = "api/remedy/otp";
    public const string EnterPasswordPath = "api/remedy/password";
    public const string LogsPath = "api/logs";

    public IOtpSeed InitializeOtpSeed(ClaimsToken? claimsToken, Guid providerId, string? password)
    {
        var request = new Dictionary<string, string?> { ["providerId"] = providerId.ToString("D"), ["password"] = password };
        return ReadJson<OtpInitializationResponseContract>(Send(RequireClient(), HttpMethod.Post, OtpSeedPath, Json(request), claimsToken)).ToSeed();
    }

    /// <summary>
    /// The claims token that carries the remedy's claim once the second factor passed.
    /// </summary>
    public ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken? claimsToken, OtpRequestInformation info)
    {
        var request = new Dictionary<string, string?>
        {
            ["otp"] = info.Otp,
            ["claimSuffix"] = info.RemedyProperties.ClaimSuffix,
            ["providerId"] = info.RemedyProperties.ProviderId,
            ["state"] = info.State,
        };
        return ReadJson<ClaimsToken>(Send(RequireClient(), HttpMethod.Post, OtpPath, Json(request), claimsToken));
    }

    public ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken? claimsToken, EnterPasswordInfo info)
    {
        var request = new Dictionary<string, object?>
        {
            ["password"] = info.Password,
            ["samlToken"] = info.SamlToken,
            ["signedData"] = info.SignedData,
            ["claimSuffix"] = info.RemedyProperties.ClaimSuffix,
            ["providerId"] = info.RemedyProperties.ProviderId,
        };
        return ReadJson<ClaimsToken>(Send(RequireClient(), HttpMethod.Post, EnterPasswordPath, Json(request), claimsToken));
    }

    /// <summary>
    /// The log package as a zip body, with the id and host the gateway gave.
    /// </summary>
    public Task UploadLogsAsync(ClaimsToken? claimsToken, string zipPath, string id, string hostname)
    {
        return Task.Run(() =>
        {
            var content = new ByteArrayContent(File.ReadAllBytes(zipPath));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            Send(RequireClient(), HttpMethod.Post,
                $"{LogsPath}?id={Uri.EscapeDataString(id)}&hostname={Uri.EscapeDataString(hostname)}", content, claimsToken);
        });
    }

    private static ClaimsTokenRequestContract CreateClaimsTokenRequest(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        var request = new ClaimsTokenRequestContract
        {
            ProviderName = provider.Name,
            DeviceId = deviceInfo?.DeviceId,
            Os = deviceInfo?.Os,
        };
        switch (provider)
        {
            case CredentialProvider credentialProvider:
                request.ProviderType = CredentialProvider.TypeName;
                request.Username = credentialProvider.Credentials?.Username;
                request.Password = credentialProvider.Credentials?.Password;
                break;
            case SamlProvider samlProvider:
                request.ProviderType = SamlProvider.TypeName;
                request.Username = samlProvider.Username;
                request.SamlToken = samlProvider.Token;
                break;
            case IdentityProviders.CertificateProvider certificateProvider:
                request.ProviderType = IdentityProviders.CertificateProvider.TypeName;
                request.Certificate = certificateProvider.SecureCertificate?.Id;
                var der = certificateProvider.SecureCertificate?.Signer.FetchSecureCertificateDer(certificateProvider.SecureCertificate);
                request.CertificateDer = der == null ? null : Convert.ToBase64String(der);
                request.Signature = certificateProvider.Signature == null ? null : Convert.ToBase64String(certificateProvider.Signature);
                break;
        }

        return request;
    }

    private static StringContent Json<T>(T body)
    {
        return new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    }

    private T? GetOrNull<T>(string path) where T : class
    {
        try
        {
            return ReadJson<T>(Send(RequireClient(), HttpMethod.Get, path));
        }
        catch (HttpNotFoundException)
        {
            return null;
        }
    }

    private HttpClient RequireClient()
    {
        return _httpClient ?? throw new InvalidOperationException("The controller API is not initialized.");
    }

    private static T ReadJson<T>(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body) ?? throw new FormatException($"The controller sent no {typeof(T).Name}.");
        }
        catch (JsonException e)
        {
            throw new FormatException($"The controller sent an unreadable {typeof(T).Name}: {e.Message}", e);
        }
    }

    /// <summary>
    /// Sends one request and returns the body of a successful answer.
    /// </summary>
    private string Send(HttpClient client, HttpMethod method, string path, HttpContent? content = null,
        ClaimsToken? claimsToken = null, TimeSpan? timeout = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (!string.IsNullOrEmpty(claimsToken?.Token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(AuthorizationScheme, claimsToken.Token);
        }

        using var cancellation = new CancellationTokenSource(timeout ?? _timeout);
        request.Headers.Add(ApiVersionHeader, _apiVersion.ToString());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!string.IsNullOrEmpty(_overrideSrcIpProvider.OverrideSrcIp))
        {
            request.Headers.Add(OverrideSrcIpHeader, _overrideSrcIpProvider.OverrideSrcIp);
        }

        HttpResponseMessage response;
        _certificateFailure = null;
        try
        {
            response = client.Send(request, cancellation.Token);
        }
        catch (HttpRequestException e)
        {
            if (_certificateFailure != null)
            {
                throw new CertificateInvalidException(_certificateFailure.Value, e.Message);
            }

            throw new IOException($"Connection to '{client.BaseAddress}' failed: {e.Message}", e);
        }
        catch (TaskCanceledException e)
        {
            throw new IOException($"Connection to '{client.BaseAddress}' timed out.", e);
        }
        using (response)
        {
            var body = ReadBody(response);
            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            Log.Debug($"Controller answered {method} '{path}' with HTTP {(int)response.StatusCode}.");
            throw CreateHttpException((int)response.StatusCode, response.ReasonPhrase ?? response.StatusCode.ToString(), body);
        }
    }

    private static string ReadBody(HttpResponseMessage response)
    {
        using var stream = response.Content.ReadAsStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static HttpException CreateHttpException(int statusCode, string message, string body)
    {
        return statusCode switch
        {
            (int)HttpStatusCode.SeeOther => new HttpSeeOtherException(message, body),
            (int)HttpStatusCode.Unauthorized => new HttpUnauthorizedException(message, body),
            (int)HttpStatusCode.PaymentRequired => new HttpLicenseException(message, body),
            (int)HttpStatusCode.NotFound => new HttpNotFoundException(message, body),
            (int)HttpStatusCode.NotAcceptable => new HttpNotAcceptableException(message, body),
            (int)HttpStatusCode.PreconditionFailed => new HttpPreconditionFailedException(message, body),
            (int)HttpStatusCode.InternalServerError => new HttpInternalServerError(message, body),
            _ => new HttpException(statusCode, message, body)
        };
    }

    /// <summary>
    /// A client that does not follow redirects (303 means "log in on the web") and accepts only
    /// server certificates issued by the CA, for the controller's host name.
    /// </summary>
    private HttpClient CreatePinnedClient(X509Certificate2 caCertificate)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = _timeout,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                    ValidateServerCertificate(caCertificate, certificate, chain, errors)
            }
        };
        return new HttpClient(handler, true) { BaseAddress = ControllerUrl.Url, Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    private bool ValidateServerCertificate(X509Certificate2 caCertificate, X509Certificate? certificate,
        X509Chain? presentedChain, SslPolicyErrors errors)
    {
        if (certificate == null)
        {
            _certificateFailure = false;
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(caCertificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (presentedChain != null)
        {
            foreach (var element in presentedChain.ChainElements)
            {
                chain.ChainPolicy.ExtraStore.Add(element.Certificate);
            }
        }

        using var serverCertificate = new X509Certificate2(certificate);
        if (!chain.Build(serverCertificate))
        {
            Log.Warn($"Controller certificate '{serverCertificate.Subject}' does not chain to the profile's CA.");
            _certificateFailure = true;
            return false;
        }

        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            Log.Warn($"Controller certificate '{serverCertificate.Subject}' is not issued for this host.");
            _certificateFailure = false;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads a CA certificate given as base64 DER (as stored) or as PEM.
    /// </summary>
    private static X509Certificate2 LoadCertificate(string certificate)
    {
        try
        {
            return certificate.Contains("-----BEGIN", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(certificate)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.Trim()));
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
        {
            throw new CertificateInvalidException(true, $"The CA certificate cannot be read: {e.Message}");
        }
    }
}
