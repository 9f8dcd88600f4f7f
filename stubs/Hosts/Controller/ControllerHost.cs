// Stand-in for the controller, a server that commands other machines (it signs users in, grants
// their entitlements and issues their certificates): HTTPS on 127.0.0.1 with a CA it makes at
// start, the REST calls the client makes, every answer computed from the request and the
// configuration (users, identity providers, sites, device scripts, what it tells a signed-in
// client). The console shows each request with its user, and the device claims it parsed.
// Enrollment URL it prints: evsatix://127.0.0.1:<port>/?caFingerprint=<SHA-256 of the CA, lowercase hex>&idp=<identity provider name>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Cryptography;
using Shared.Utility.Json;

namespace Hosts.Controller;

public sealed partial class ControllerHost : IAsyncDisposable
{
    private readonly ControllerConfig _config;
    private readonly CertificateAuthority _ca = new("Controller CA");
    private readonly CertificateAuthority? _nextCa;
    private readonly ConcurrentDictionary<string, string> _liveTokens = new();
    private readonly ConcurrentDictionary<string, string> _onBoardingCookies = new();
    private WebApplication? _app;

    /// <summary>Each request as "METHOD /path".</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>The payload of the last device claims token each user sent.</summary>
    public ConcurrentDictionary<string, JsonElement> DeviceClaims { get; } = new();
    public ConcurrentQueue<(string Id, string? Hostname, long Size)> UploadedLogs { get; } = new();

    public Uri Url { get; private set; }
    public string CaPem => _ca.Pem;
    public string CaFingerprint => _ca.Fingerprint;
    public CertificateAuthority Ca => _ca;
    public ControllerConfig Config => _config;

    public ControllerHost(ControllerConfig config)
    {
        _config = config;
        _nextCa = config.NextCa ? new CertificateAuthority("Controller next CA") : null;
    }

    public string EnrollmentUrl(string identityProvider) =>
        $"evsatix://{Url.Authority}/?caFingerprint={CaFingerprint}&idp={Uri.EscapeDataString(identityProvider)}";

    public async Task StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var serverCertificate = _ca.IssueServerCertificate();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(serverCertificate)));
        var app = builder.Build();
        Map(app);
        await app.StartAsync();
        _app = app;
        Url = new Uri(new Uri(app.Urls.First()), "/");
    }

    public async Task StopAsync()
    {
        if (_app != null)
        {
            await _app.DisposeAsync();
            _app = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _ca.Dispose();
        _nextCa?.Dispose();
    }

    private void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            Requests.Enqueue($"{context.Request.Method} {context.Request.Path}");
            await next(context);
            Console.WriteLine($"Controller: {context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}, user {context.Items["user"] ?? "unknown"}");
        });
        app.MapGet("/certificate-authority/ca/", () => Json(new CertificateContract { Certificate = _ca.Pem }));
        app.MapGet("/identity-providers/{name}", (string name) => Provider(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
        app.MapGet("/identity-providers/by-id/{id:guid}", (Guid id) => Provider(p => p.Id == id));
        app.MapPost("/authentication/", async (HttpRequest request) => Login(request, await Read<LoginContract>(request), false));
        app.MapPost("/authentication/on-boarding/otp/", async (HttpRequest request) => Login(request, await Read<LoginContract>(request), true));
        app.MapPost("/authentication/on-boarding/otp/initialize/", async (HttpRequest request) =>
            Seen(request, FindUser(await Read<LoginContract>(request))) is { } user ? Json(Seed(user)) : Error(401, "Invalid username or password."));
        app.MapGet("/authentication/refresh-token", (HttpRequest request) => WithUser(request, user => Json(Authenticated(user))));
        app.MapGet("/authorization/", (HttpRequest request) => WithUser(request, user => Authorize(request, user)));
        app.MapPost("/authentication/otp/initialize/", (HttpRequest request) => WithUser(request, user => Json(Seed(user))));
        app.MapGet("/authentication/otp/initialize/", (HttpRequest request) => WithUser(request, user => Json(Seed(user))));
        app.MapPost("/authentication/otp/", async (HttpRequest request) =>
        {
            var otp = await Read<OtpContract>(request);
            return WithUser(request, user => IsSecondFactor(user, otp.Otp) ? Json(Authenticated(user)) : Error(422, "The code is wrong."));
        });
        app.MapPost("/authentication/enter-password", async (HttpRequest request) =>
        {
            var answer = await Read<EnterPasswordContract>(request);
            return WithUser(request, user => AnsweredBy(answer, user) == user.Username ? Json(Authenticated(user)) : Error(422, "The answer is wrong."));
        });
        app.MapPost("/certificate-authority/csr/client/", async (HttpRequest request) =>
        {
            var csr = await Read<PublicKeyContract>(request);
            return WithUser(request, user => Json(new CertificateContract
            {
                Certificate = _ca.SignRequest(csr.PublicKey, user.DistinguishedName ?? $"CN={user.Username}")
            }));
        });
        app.MapGet("/certificate-authority/ca/next", (HttpRequest request) =>
            WithUser(request, _ => _nextCa == null ? Error(404, "No next CA.") : Json(new CertificateContract { Certificate = _nextCa.Pem })));
        app.MapGet("/device-scripts/download", (HttpRequest request) => WithUser(request, _ => Json(new DeviceScriptFilesContract
        {
            Data = _config.DeviceScripts.Where(script => request.Query["name"].Contains(script.Name)).Select(script =>
                new DeviceScriptFileContract { Name = script.Name, Filename = script.Filename, File = Encoding.UTF8.GetBytes(script.Content) }).ToList()
        })));
        app.MapPost("/logs/{id}", async (string id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return WithUser(request, _ =>
            {
                UploadedLogs.Enqueue((id, request.Query["hostname"], form.Files.Sum(file => file.Length)));
                return Json(new object());
            });
        });
        app.MapPost("/authentication/logout/", (HttpRequest request) => WithUser(request, _ =>
        {
            _liveTokens.TryRemove(TokenParser.ParseClaimsToken(BearerOf(request)!.ClaimsToken!).Info.TokenId, out var _);
            return Json(new object());
        }));
    }

    private static IResult Json(object value, int status = 200) => Results.Json(value, Serializer.Options, statusCode: status);
    private static IResult Error(int status, string message) => Json(new RestErrorContract { Message = message }, status);

    private static async Task<T> Read<T>(HttpRequest request) =>
        await JsonSerializer.DeserializeAsync<T>(request.Body, Serializer.Options) ?? throw new BadHttpRequestException("No body.");

    private IResult Provider(Predicate<ProviderNameObject> match) =>
        _config.IdentityProviders.Find(match) is { } provider ? Json(WithSignInUrls(provider)) : Error(404, "No such identity provider.");

    private ControllerConfig.User? FindUser(LoginContract login) =>
        _config.IdentityProviders.Find(p => string.Equals(p.Name, login.ProviderName, StringComparison.OrdinalIgnoreCase)) is { } provider &&
        SignedInUsername(provider, login) is { } username
            ? _config.Users.Find(user => user.Username == username)
            : null;

    /// <summary>
    /// A user with an OTP secret signs in on a new device (no on-boarding cookie) only with a code.
    /// </summary>
    private IResult Login(HttpRequest request, LoginContract login, bool withOtp)
    {
        var user = Seen(request, FindUser(login));
        if (user == null)
        {
            return Error(401, "Invalid username or password.");
        }

        string? cookie = null;
        var known = login.OnBoardingCookie != null && _onBoardingCookies.TryGetValue(login.OnBoardingCookie, out var owner) && owner == user.Username;
        if (HasSecondFactor(user) && !known)
        {
            if (!withOtp)
            {
                return Json(new OnBoardingRestErrorContract
                {
                    OtpRequired = true, OtpMessage = "Enter the code of your authenticator app.", Username = user.Username
                }, 412);
            }

            if (!IsSecondFactor(user, login.Otp?.Otp))
            {
                return Error(422, "The code is wrong.");
            }

            cookie = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _onBoardingCookies[cookie] = user.Username;
        }

        var response = Authenticated(user);
        response.OnBoardingCookie = cookie;
        return Json(response);
    }

    private AuthenticationResponseContract Authenticated(ControllerConfig.User user)
    {
        var tokenId = Guid.NewGuid().ToString();
        _liveTokens[tokenId] = user.Username;
        var scripts = _config.DeviceScripts;
        return new AuthenticationResponseContract
        {
            ClaimsToken = _ca.CreateJwt(new Dictionary<string, object?>
            {
                ["jti"] = tokenId, ["username"] = user.Username, ["distinguishedName"] = user.DistinguishedName ?? $"CN={user.Username}",
                ["nbf"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds(), ["exp"] = Expiry(),
            }),
            OnDemandClaims = _config.OnDemandClaims,
            DeviceScriptChecksums = scripts.Select(script => new DeviceScriptChecksumContract
            {
                Name = script.Name, Filename = script.Filename, ChecksumSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(script.Content)))
            }).ToList(),
            // Signed with this stand-in's own key: a client that trusts only its published keys drops the scripts.
            VerifiedDnsNamesJwts = scripts.Count == 0 ? new() : new() { _ca.CreateJwt(new Dictionary<string, object> { ["exp"] = Expiry(), ["Names"] = new[] { Url.Host } }) },
            PasswordWarning = user.PasswordExpiresInDays is { } days
                ? new PasswordWarningContract { Message = $"The password of {user.Username} expires in {days} days.", Expires = DateTime.UtcNow.AddDays(days) }
                : null,
            InactivityTimeoutMinutes = _config.InactivityTimeoutMinutes,
            NetworkInactivityTimeoutEnabled = _config.NetworkInactivityTimeoutEnabled,
        };
    }

    private IResult Authorize(HttpRequest request, ControllerConfig.User user)
    {
        if (BearerOf(request)?.UntrustedClaimsToken is { } deviceClaims)
        {
            DeviceClaims[user.Username] = JsonDocument.Parse(TokenParser.Base64UrlDecode(deviceClaims.Split('.')[1])).RootElement.Clone();
            Console.WriteLine($"Controller: device claims of {user.Username}: {DeviceClaims[user.Username]}");
        }

        var sites = _config.Sites.Where(site => user.Sites.Contains(site.Name)).ToList();
        return Json(new AuthorizationResponseContract
        {
            EntitlementTokens = sites.Select((site, index) => _ca.CreateJwt(new Dictionary<string, object>
            {
                ["jti"] = Guid.NewGuid().ToString(), ["exp"] = Expiry(), ["allocatedIpv4"] = $"10.255.0.{index + 2}", ["site"] = JsonSerializer.SerializeToElement<SiteInfo>(site, Serializer.Options),
            })).ToList(),
            SiteEntitlements = sites.Select(site => new SiteEntitlement
            {
                SiteName = site.Name, Entitlements = new() { new Entitlement { Name = $"{site.Name} access", PolicyNames = new() { $"{user.Username} on {site.Name}" } } }
            }).ToList(),
            MessageOfTheDay = _config.MessageOfTheDay,
            TrustedNetworkCheckDnsSuffix = _config.TrustedNetworkCheckDnsSuffix,
            ProfileSettings = _config.ProfileSettings is { } settings ? new ProfileSettingsContract
            {
                ControlledByAdmin = settings.ControlledByAdmin, Force = settings.Force, Silent = settings.Silent,
                Profiles = settings.Profiles.Select(profile => new ProfileContract
                {
                    Url = $"evsatix://{Url.Authority}/?caFingerprint={CaFingerprint}&{profile.Url}", Name = profile.Name
                }).ToList()
            } : null,
        });
    }

    private long Expiry() => DateTimeOffset.UtcNow.AddSeconds(_config.TokenLifetimeSeconds).ToUnixTimeSeconds();

    private OtpInitializationResponseContract Seed(ControllerConfig.User user) => SecondFactorSeed(user) ?? (user.OtpSecret == null
        ? new OtpInitializationResponseContract { Type = "None", InputType = "text" }
        : new OtpInitializationResponseContract
        {
            Type = "Secret", Secret = user.OtpSecret, InputType = "numeric",
            OtpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(user.Username)}?secret={user.OtpSecret}",
        });

    private static AuthTokenContract? BearerOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        try
        {
            return header.StartsWith("Bearer ") ? JsonSerializer.Deserialize<AuthTokenContract>(Convert.FromBase64String(header[7..])) : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The user of a claims token this controller signed, that has not expired or been logged out.</summary>
    private ControllerConfig.User? Authenticate(HttpRequest request)
    {
        var jwt = BearerOf(request)?.ClaimsToken;
        if (jwt == null || !_ca.Verify(jwt))
        {
            return null;
        }

        var info = TokenParser.ParseClaimsToken(jwt).Info;
        return info.Expiration > DateTime.UtcNow && _liveTokens.TryGetValue(info.TokenId, out var username)
            ? _config.Users.Find(user => user.Username == username)
            : null;
    }

    private IResult WithUser(HttpRequest request, Func<ControllerConfig.User, IResult> handle) =>
        Seen(request, Authenticate(request)) is { } user ? handle(user) : Error(401, "Not signed in.");

    /// <summary>Notes the user a request acts for, for the console.</summary>
    private static ControllerConfig.User? Seen(HttpRequest request, ControllerConfig.User? user)
    {
        request.HttpContext.Items["user"] = user?.Username;
        return user;
    }

    private static bool IsOtp(ControllerConfig.User user, string? code) =>
        user.OtpSecret != null && code != null &&
        (code == Totp(user.OtpSecret, DateTime.UtcNow) || code == Totp(user.OtpSecret, DateTime.UtcNow.AddSeconds(-30)));

    /// <summary>The RFC 6238 code (HMAC-SHA1, 30 s, 6 digits) of a Base32 secret.</summary>
    public static string Totp(string base32Secret, DateTime at)
    {
        var bits = string.Concat(base32Secret.TrimEnd('=').ToUpperInvariant()
            .Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(new DateTimeOffset(at).ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }

        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }
}
