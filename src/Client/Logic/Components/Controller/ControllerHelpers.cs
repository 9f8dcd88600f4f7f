using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The secure-storage name of the VPN certificate: one per controller and user.
/// </summary>
public static class ControllerCertificate
{
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName) =>
        $"{controllerUrl.Url.Host}:{controllerUrl.Url.Port}/{distinguishedName}";
}

/// <summary>
/// The secure-storage key of an on-boarding cookie: the controller's CA, the user and the device.
/// </summary>
public static class ControllerOnBoarding
{
    public static string GetOnBoardingPrefix(string? caCertificate) =>
        string.IsNullOrEmpty(caCertificate) ? "" : caCertificate.GetSha256ThumbprintLower() + "/";

    /// <summary>Null while the provider does not know the user yet.</summary>
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) =>
        DistinguishedOnBoardingCookieKey(caCertificate, (provider as CredentialProvider)?.Credentials.Username ?? provider.Username, deviceInfo);

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? username, DeviceInfo deviceInfo) =>
        string.IsNullOrEmpty(username) ? null : $"{GetOnBoardingPrefix(caCertificate)}{username}/{deviceInfo.DeviceId}";
}

public static class ControllerOtp
{
    /// <summary>
    /// A refused code (the controller says why) or a check that failed on the controller's side.
    /// </summary>
    public static string GetOtpErrorMessage(bool isPush, bool isFido2, bool hasControllerMessage)
    {
        if (isPush)
        {
            return DisplayMessages.PushFailed;
        }

        if (isFido2)
        {
            return DisplayMessages.Fido2Failed;
        }

        return hasControllerMessage ? DisplayMessages.OtpFailed : DisplayMessages.OtpCheckFailed;
    }
}
